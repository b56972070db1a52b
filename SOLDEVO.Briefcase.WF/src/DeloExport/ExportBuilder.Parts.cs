namespace SOLDEVO.Briefcase.WF.DeloExport {
	using System.Collections.Generic;
	using System.Globalization;
	using Briraria.Delo96.Api.Entities;

	/// <summary>
	/// Части построителя выгрузки, которых нет в ExportBuilder.cs: гриф доступа, категория резолюции, список регионов адресов.
	/// </summary>
	public partial class ExportBuilder {
		/// <summary>
		/// Регионы адресов, созданные этим построителем (каждый код региона - один объект).
		/// </summary>
		private readonly List<Region> _regionList = new List<Region>();

		/// <summary>
		/// Формирует объект <see cref="Access"/> (гриф доступа) документа.
		/// </summary>
		protected Access CreateAccess(DOC_RC_Entity document) {
			return this.CreateAccess(document.SECURITY_CL_Ref);
		}

		/// <summary>
		/// Формирует объект <see cref="Access"/> (гриф доступа) проекта.
		/// </summary>
		protected Access CreateAccess(PRJ_RC_Entity project) {
			return this.CreateAccess(project.SECURITY_CL_Ref);
		}

		private Access CreateAccess(SECURITY_CL_Ref security) {
			if (security == null) return null;
			var name = ((SECURITY_CL_Entity)this._iDeloApi.Load(security)).CLASSIF_NAME;
			return new Access {
				LID = security.SECURLEVEL.ToString(CultureInfo.InvariantCulture),
				Name = this._settings.ReplaceInacceptibleSymbols ? Helpers.XmlHelper.RemoveControlCharacters(name) : name
			};
		}

		/// <summary>
		/// Формирует объект <see cref="Category"/> (категория резолюции); без категории - null.
		/// </summary>
		private Category CreateCategory(RESOLUTION_Entity res) {
			if (res.CATEGORY_Ref == null) return null;
			var name = ((RESOLUTION_CATEGORY_CL_Entity)this._iDeloApi.Load(res.CATEGORY_Ref)).CLASSIF_NAME;
			return new Category {
				LID = res.CATEGORY_Ref.ISN_LCLASSIF.ToString(CultureInfo.InvariantCulture),
				Text = this._settings.ReplaceInacceptibleSymbols ? Helpers.XmlHelper.RemoveControlCharacters(name) : name
			};
		}
	}
}
