/*
 * Binds `InstanceSettings` action parameters onto the object held by
 * `HdSettingsService.HdSettings` instead of a newly created one. The provider wraps the
 * complex-object binder for that type. `SettingsBinder` seeds the model before delegating, so
 * request values are written onto that existing object.
 */
using HelpDesk.BusinessLayer;
using static HelpDesk.BusinessLayer.Settings;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.ModelBinding;
using Microsoft.AspNetCore.Mvc.ModelBinding.Binders;
using Microsoft.AspNetCore.Mvc.ModelBinding.Metadata;
using Microsoft.Extensions.DependencyInjection;
using System.Threading.Tasks;

namespace HelpDesk.Controllers
{
    public class SettingsBinder : IModelBinder
    {
        private IModelBinder _defaultBinder;

        public SettingsBinder(IModelBinder defaultBinder)
        {
            _defaultBinder = defaultBinder;
        }

        public Task BindModelAsync(ModelBindingContext bindingContext)
        {
            // The model is set before delegating so the complex-object binder fills this existing
            // object rather than constructing a new one.
            bindingContext.Model = bindingContext.HttpContext.RequestServices.GetRequiredService<HdSettingsService>().HdSettings;

            return _defaultBinder.BindModelAsync(bindingContext);
        }
    }

    public class SettingsBinderProvider : IModelBinderProvider
    {
        private ComplexObjectModelBinderProvider _fallbackProvider;

        public SettingsBinderProvider(ComplexObjectModelBinderProvider fallbackProvider)
        {
            _fallbackProvider = fallbackProvider;
        }

        public IModelBinder GetBinder(ModelBinderProviderContext context)
        {
            if(context.Metadata.ModelType == typeof(InstanceSettings))
            {
                // The fallback binder is built for the same metadata, so the normal property
                // binding still applies.
                return new SettingsBinder(_fallbackProvider.GetBinder(context));
            }
            // Returning null lets MVC try the next provider for every other type.
            return null;
        }
    }

    public class SettingsBinderEmptyStringProvider : IMetadataDetailsProvider, IDisplayMetadataProvider
    {
        public void CreateDisplayMetadata(DisplayMetadataProviderContext context)
        {
            if(context.Key.MetadataKind == ModelMetadataKind.Property)
            {
                if(context.Key.ContainerType == typeof(InstanceSettings))
                {
                    // Empty posted fields on `InstanceSettings` properties bind as empty strings
                    // rather than null.
                    context.DisplayMetadata.ConvertEmptyStringToNull = false;
                }
            }
        }
    }
}
