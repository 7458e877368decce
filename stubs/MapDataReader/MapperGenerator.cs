// Stands in for the MapDataReader package: [GenerateDataReaderMapper] on a class generates To<Class>(this IDataReader) and SetPropertyByName.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Microsoft.CodeAnalysis;

namespace MapDataReader
{
	[Generator]
	public class MapperGenerator : IIncrementalGenerator
	{
		const string AttributeSource = @"namespace MapDataReader
{
	[global::System.AttributeUsage(global::System.AttributeTargets.Class)]
	internal sealed class GenerateDataReaderMapperAttribute : global::System.Attribute { }

	internal static partial class MapperExtensions
	{
		// DBNull gives null/default; other values are converted to the property's type (enums and nullables included).
		static T Conv<T>(object v)
		{
			if (v == null || v is global::System.DBNull) return default;
			if (v is T t) return t;
			var u = global::System.Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T);
			if (u.IsEnum) return (T)(v is string s ? global::System.Enum.Parse(u, s, true) : global::System.Enum.ToObject(u, v));
			if (u == typeof(global::System.Guid)) return (T)(object)(v is byte[] b ? new global::System.Guid(b) : global::System.Guid.Parse(v.ToString()));
			return (T)global::System.Convert.ChangeType(v, u, global::System.Globalization.CultureInfo.InvariantCulture);
		}
	}
}";

		public void Initialize(IncrementalGeneratorInitializationContext context)
		{
			context.RegisterPostInitializationOutput(c => c.AddSource("GenerateDataReaderMapperAttribute.g.cs", AttributeSource));
			var classes = context.SyntaxProvider.ForAttributeWithMetadataName("MapDataReader.GenerateDataReaderMapperAttribute",
				(node, _) => true, (ctx, _) => Generate((INamedTypeSymbol)ctx.TargetSymbol));
			context.RegisterSourceOutput(classes, (c, s) => c.AddSource(s.Name + ".g.cs", s.Source));
		}

		static (string Name, string Source) Generate(INamedTypeSymbol type)
		{
			var props = new List<IPropertySymbol>();
			for (var t = type; t != null; t = t.BaseType)
				foreach (var p in t.GetMembers().OfType<IPropertySymbol>())
					if (!p.IsStatic && !p.IsIndexer && p.SetMethod is { IsInitOnly: false } set
						&& set.DeclaredAccessibility is Accessibility.Public or Accessibility.Internal or Accessibility.ProtectedOrInternal
						&& !props.Any(x => string.Equals(x.Name, p.Name, System.StringComparison.OrdinalIgnoreCase)))
						props.Add(p);

			var full = type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat);
			string Set(int i, string target, string value) =>
				$"{target}.{props[i].Name} = Conv<{props[i].Type.ToDisplayString(SymbolDisplayFormat.FullyQualifiedFormat)}>({value});";
			var sb = new StringBuilder();
			sb.Append("namespace MapDataReader\n{\n\tinternal static partial class MapperExtensions\n\t{\n");
			// sets the property named (ignoring case), converting the value; an unknown name is ignored
			sb.Append($"\t\tpublic static void SetPropertyByName(this {full} target, string name, object value)\n\t\t{{\n");
			sb.Append("\t\t\tswitch (name.ToLowerInvariant())\n\t\t\t{\n");
			for (int i = 0; i < props.Count; i++)
				sb.Append($"\t\t\t\tcase \"{props[i].Name.ToLowerInvariant()}\": {Set(i, "target", "value")} break;\n");
			sb.Append("\t\t\t}\n\t\t}\n");
			if (type.InstanceConstructors.Any(c => c.Parameters.Length == 0 && c.DeclaredAccessibility is Accessibility.Public or Accessibility.Internal or Accessibility.ProtectedOrInternal))
			{
				sb.Append($"\n\t\tpublic static global::System.Collections.Generic.List<{full}> To{type.Name}(this global::System.Data.IDataReader dr)\n\t\t{{\n");
				sb.Append($"\t\t\tvar list = new global::System.Collections.Generic.List<{full}>();\n");
				sb.Append("\t\t\tusing (dr)\n\t\t\t{\n");
				sb.Append($"\t\t\t\tvar ord = new int[{props.Count}];\n");
				sb.Append("\t\t\t\tfor (int i = 0; i < ord.Length; i++) ord[i] = -1;\n");
				sb.Append("\t\t\t\tfor (int i = 0; i < dr.FieldCount; i++)\n\t\t\t\t\tswitch (dr.GetName(i).ToLowerInvariant())\n\t\t\t\t\t{\n");
				for (int i = 0; i < props.Count; i++)
					sb.Append($"\t\t\t\t\t\tcase \"{props[i].Name.ToLowerInvariant()}\": if (ord[{i}] < 0) ord[{i}] = i; break;\n");
				sb.Append("\t\t\t\t\t}\n\t\t\t\twhile (dr.Read())\n\t\t\t\t{\n");
				sb.Append($"\t\t\t\t\tvar item = new {full}();\n");
				for (int i = 0; i < props.Count; i++)
					sb.Append($"\t\t\t\t\tif (ord[{i}] >= 0) {Set(i, "item", $"dr.GetValue(ord[{i}])")}\n");
				sb.Append("\t\t\t\t\tlist.Add(item);\n\t\t\t\t}\n\t\t\t}\n\t\t\treturn list;\n\t\t}\n");
			}
			sb.Append("\t}\n}\n");
			return (type.ToDisplayString().Replace('<', '_').Replace('>', '_'), sb.ToString());
		}
	}
}
