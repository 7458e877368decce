/*
 * Backs the new-asset form. The constructor loads the current instance's asset types,
 * manufacturers, suppliers and asset custom fields, and SaveToDb stores the entered asset and
 * returns the value from Assets.AddAssetItem.
 */
using System;
using System.Collections.Generic;
using System.Web;
using HelpDesk.BusinessLayer;
using HelpDesk.Controllers;

namespace HelpDesk.Models
{
	public class NewAssetModel : AssetInfo
	{
		public IEnumerable<CustomFieldInfo> Fields { get; set; }
		public IEnumerable<object> Types { get; set; }
		public IEnumerable<object> Manufacturers { get; set; }
		public IEnumerable<object> Suppliers { get; set; }

		public NewAssetModel()
		{
			Types = Assets.GetAssetTypes(Jitbit.Utils.Instance.CurrentInstanceID);
			Manufacturers = Assets.GetAssetManufacturers(Jitbit.Utils.Instance.CurrentInstanceID);
			Suppliers = Assets.GetAssetSuppliers(Jitbit.Utils.Instance.CurrentInstanceID);
			Fields = CustomFields.GetCustomFields(Jitbit.Utils.Instance.CurrentInstanceID, AccessType.ForAdminsOnly, false, 0, CustomFieldUsageType.Asset);
		}

		public int SaveToDb()
		{
			// An ID of zero or less means no existing entry was picked, so the typed name is
			// looked up or created first. Manufacturer and supplier follow the same rule.
			if(TypeID<=0)
			{
				TypeID = Assets.GetOrCreateType(Type, Jitbit.Utils.Instance.CurrentInstanceID);
			}

			if(ManufacturerID<=0)
			{
				ManufacturerID = Assets.GetOrCreateManufacturer(Manufacturer, Jitbit.Utils.Instance.CurrentInstanceID);
			}

			if(SupplierID <= 0)
			{
				SupplierID = Assets.GetOrCreateSupplier(Supplier, Jitbit.Utils.Instance.CurrentInstanceID);
			}

			using (var conn = Jitbit.Utils.DBUtils.GetNewOpenConnection())
			{
				return Assets.AddAssetItem(ModelName, ManufacturerID, TypeID, SupplierID, Quantity, SerialNumber,
					Location, Comments, Jitbit.Utils.Instance.CurrentInstanceID, null);
			}
		}
	}
}
