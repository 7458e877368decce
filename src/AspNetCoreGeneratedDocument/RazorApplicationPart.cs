// The views in this folder are compiled already: MVC finds them through their RazorCompiledItem attributes once the
// assembly is a compiled Razor part.
[assembly: Microsoft.AspNetCore.Mvc.ApplicationParts.ProvideApplicationPartFactory("Microsoft.AspNetCore.Mvc.ApplicationParts.ConsolidatedAssemblyApplicationPartFactory, Microsoft.AspNetCore.Mvc.Razor")]
