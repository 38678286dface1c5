/*
 * Turns entity field metadata into extension mapping files, then rebuilds the Spring container
 * that serves the extension DAOs. Reset and the UpdateExtensionSchema overloads feed
 * VerifySchemaExtension, which stores the given metadata lists, writes or deletes one hbm.xml file
 * per entity under Mapping, and then calls UpdateSqlObjectFile. That method writes
 * Spring/ExtensionDao.Config listing only the mapping files found on disk and swaps in a new
 * container built from it. The DAO properties resolve objects by name from whichever container is
 * current, so they reflect the most recent update. The metadata lists and the container are static
 * state shared by every caller.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using PELDEBEX.ServerCluster.Extension.Properties;
using Spring.Context;
using Spring.Context.Support;
using PELDEBEX.ServerCluster.MetaData;

namespace PELDEBEX.ServerCluster.Extension
{
	/// <summary>
	/// Static holder for the extension DAO container and the last metadata lists applied per
	/// entity; every member is static, so all threads in the process share one schema state.
	/// </summary>
	public static class ExtensionDaoFactory
	{
		/// <summary>
		/// Current Spring container built from the generated config file; null until the first
		/// Context read or the first schema update.
		/// </summary>
		private static IApplicationContext _applicationContext;
		/// <summary>
		/// Guards creation and replacement of _applicationContext.
		/// </summary>
		private static readonly object SynObj = new object();
		/// <summary>
		/// Guards the assignment of the five metadata list properties in VerifySchemaExtension.
		/// </summary>
		private static readonly object MetaSynObj = new object();

		private static IApplicationContext Context
		{
			get
			{
				// Double-checked creation: the unlocked check serves the common case, and the
				// second check inside the lock stops two first callers from both building a
				// container.
				if (_applicationContext != null) return _applicationContext;
				lock (SynObj)
				{
					if (_applicationContext != null) return _applicationContext;
					// Reads whatever config file is already on disk; if no schema update has run
					// in this process, it loads the file left by an earlier run.
					_applicationContext = new XmlApplicationContext(ExtensionDaoFilePath);
				}
				return _applicationContext;
			}
		}

		/// <summary>
		/// Each read asks the current container again, so a caller that keeps the returned object
		/// past a schema update keeps one from a container that UpdateSqlObjectFile has since
		/// disposed.
		/// </summary>
		public static IContactExtensionDao ContactExtensionDao
		{
			get { return (IContactExtensionDao)Context.GetObject("ContactExtensionDao"); }
		}

		public static IProjectExtensionDao ProjectExtensionDao
		{
			get { return (IProjectExtensionDao)Context.GetObject("ProjectExtensionDao"); }
		}

		public static ICompanyExtensionDao CompanyExtensionDao
		{
			get { return (ICompanyExtensionDao)Context.GetObject("CompanyExtensionDao"); }
		}

		public static IOpportunityExtensionDao OpportunityExtensionDao
		{
			get { return (IOpportunityExtensionDao)Context.GetObject("OpportunityExtensionDao"); }
		}

		public static ITaskExtensionDao TaskExtensionDao
		{
			get { return (ITaskExtensionDao)Context.GetObject("TaskExtensionDao"); }
		}

		/// <summary>
		/// Null until an update for contacts has stored a list; the single-entity overloads of the
		/// other entities leave it unchanged.
		/// </summary>
		public static IList<ContactMeta> ContactMetas { get; private set; }

		public static IList<CompanyMeta> CompanyMetas { get; private set; }

		public static IList<ProjectMeta> ProjectMetas { get; private set; }

		public static IList<OpportunityMeta> OpportunityMetas { get; private set; }

		public static IList<TaskMeta> TaskMetas { get; private set; }

		/// <summary>
		/// A relative path, so both the write in UpdateSqlObjectFile and the container load depend
		/// on the process working directory.
		/// </summary>
		private static string ExtensionDaoFilePath
		{
			get { return "Spring/ExtensionDao.Config"; }
		}

		/// <summary>
		/// 每次发布地址会变，通过全局上下文获取找不到对象 extensionDaoContext注册的对象，强制加载一遍
		/// </summary>
		public static void Reset()
		{
			// Uses the global registry context rather than this class's own container, because the
			// metadata services are registered there.
			IApplicationContext context = ContextRegistry.GetContext();
			var companyMetaService = (ICompanyMetaService)context.GetObject("CompanyMetaService");
			var contactMetaService = (IContactMetaService)context.GetObject("ContactMetaService");
			var projectMetaService = (IProjectMetaService)context.GetObject("ProjectMetaService");
			var opportunityMetaService = (IOpportunityMetaService)context.GetObject("OpportunityMetaService");
			var taskMetaService = (ITaskMetaService)context.GetObject("TaskMetaService");
			// Every entity is loaded with the same false argument, so the five lists are built on
			// the same terms.
			var companyMetas = companyMetaService.LoadAll(false);
			var contactMetas = contactMetaService.LoadAll(false);
			var projectMetas = projectMetaService.LoadAll(false);
			var opportunityMetas = opportunityMetaService.LoadAll(false);
			var taskMetas = taskMetaService.LoadAll(false);
			// Sets all five flags, so any entity with an empty list has its mapping file deleted.
			UpdateExtensionSchema(contactMetas, companyMetas, projectMetas, opportunityMetas, taskMetas);
		}

		/// <summary>
		/// Dispatches on the exact generic argument; a TMeta that is EntityMeta itself or another
		/// subtype matches no branch, and the call does nothing.
		/// </summary>
		public static void UpdateExtensionSchema<TMeta>(IList<TMeta> metas) where TMeta : EntityMeta
		{
			// Each as-cast succeeds because the typeof check has already proved the list has that
			// element type.
			if (typeof(TMeta) == typeof(CompanyMeta))
				UpdateExtensionSchema(metas as IList<CompanyMeta>);
			if (typeof(TMeta) == typeof(ContactMeta))
				UpdateExtensionSchema(metas as IList<ContactMeta>);
			if (typeof(TMeta) == typeof(OpportunityMeta))
				UpdateExtensionSchema(metas as IList<OpportunityMeta>);
			if (typeof(TMeta) == typeof(ProjectMeta))
				UpdateExtensionSchema(metas as IList<ProjectMeta>);
			if (typeof(TMeta) == typeof(TaskMeta))
				UpdateExtensionSchema(metas as IList<TaskMeta>);
		}

		/// <summary>
		/// Each single-entity overload passes empty lists for the other four and sets only its own
		/// flag, so the other mapping files are neither rewritten nor deleted.
		/// </summary>
		public static void UpdateExtensionSchema(IList<CompanyMeta> companyMetas)
		{
			VerifySchemaExtension(new List<ContactMeta>(), companyMetas, new List<ProjectMeta>(), new List<OpportunityMeta>(), new List<TaskMeta>(), false, true, false, false, false);
		}

		public static void UpdateExtensionSchema(IList<ContactMeta> contactMetas)
		{
			VerifySchemaExtension(contactMetas, new List<CompanyMeta>(), new List<ProjectMeta>(), new List<OpportunityMeta>(), new List<TaskMeta>(), true, false, false, false, false);
		}

		public static void UpdateExtensionSchema(IList<ProjectMeta> projectMetas)
		{
			VerifySchemaExtension(new List<ContactMeta>(), new List<CompanyMeta>(), projectMetas, new List<OpportunityMeta>(), new List<TaskMeta>(), false, false, true, false, false);
		}

		public static void UpdateExtensionSchema(IList<OpportunityMeta> opportunityMetas)
		{
			VerifySchemaExtension(new List<ContactMeta>(), new List<CompanyMeta>(), new List<ProjectMeta>(), opportunityMetas, new List<TaskMeta>(), false, false, false, true, false);
		}

		public static void UpdateExtensionSchema(IList<TaskMeta> taskMetas)
		{
			VerifySchemaExtension(new List<ContactMeta>(), new List<CompanyMeta>(), new List<ProjectMeta>(), new List<OpportunityMeta>(), taskMetas, false, false, false, false, true);
		}

		/// <summary>
		/// Used by Reset; replaces all five stored lists at once.
		/// </summary>
		public static void UpdateExtensionSchema(IList<ContactMeta> contactMetas, IList<CompanyMeta> companyMetas, IList<ProjectMeta> projectMetas, IList<OpportunityMeta> opportunityMetas, IList<TaskMeta> taskMetas)
		{
			VerifySchemaExtension(contactMetas, companyMetas, projectMetas, opportunityMetas, taskMetas, true, true, true, true, true);
		}

		/// <summary>
		/// 验证表结构扩展属性
		/// </summary>
		private static void VerifySchemaExtension(IList<ContactMeta> contactMetas, IList<CompanyMeta> companyMetas, IList<ProjectMeta> projectMetas, IList<OpportunityMeta> opportunityMetas, IList<TaskMeta> taskMetas, Boolean updateContact, Boolean updateCompany, Boolean updateProject, Boolean updateOpportunity, Boolean updateTask)
		{
			// Each assignment takes the lock on its own, so another thread can see some lists
			// already replaced and others not yet.
			if (updateContact)
				lock (MetaSynObj)
				{
					ContactMetas = contactMetas;
				}
			if (updateCompany)
				lock (MetaSynObj)
				{
					CompanyMetas = companyMetas;
				}
			if (updateProject)
				lock (MetaSynObj)
				{
					ProjectMetas = projectMetas;
				}
			if (updateOpportunity)
				lock (MetaSynObj)
				{
					OpportunityMetas = opportunityMetas;
				}
			if (updateTask)
				lock (MetaSynObj)
				{
					TaskMetas = taskMetas;
				}
			// Reused for each entity; it is replaced with a fresh builder before each later block
			// so columns never carry over.
			var columnSchema = new StringBuilder();
			// Template with $ClassName$ and $Columns$ placeholders, filled once per entity.
			string mappingResource = Resources.ExtensionMapping;
			foreach (var contactMeta in contactMetas)
			{
				// Text and pick-list types also get a length attribute. Example: Name F1,
				// ColumnName C1, DataType PickList, ColumnLength 50 gives <property name="F1"
				// column="C1" type="PickList" length="50"/>; a MultiSelectPickList field gets
				// type="Int32" and a length as well.
				if (contactMeta.DataType == DataType.新增文本 || contactMeta.DataType == DataType.新增多行文本 || contactMeta.DataType == DataType.PickList || contactMeta.DataType == DataType.MultiSelectPickList)
					columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}"" length=""{3}""/>", contactMeta.Name, contactMeta.ColumnName, GetMappingType(contactMeta.DataType),
											  contactMeta.ColumnLength);
				else
					columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}""/>", contactMeta.Name, contactMeta.ColumnName, GetMappingType(contactMeta.DataType));
				// One property per line; the last line break is removed before the text is
				// inserted into the template.
				columnSchema.AppendLine();
			}
			// Unlike the project, opportunity and task blocks, the contact and company blocks have
			// no null guard on the stored list and run on every call; an empty list with the
			// contact flag off leaves the existing file in place.
			if (contactMetas.Count > 0)
			{
				// Drops the trailing line break added after the last property: AppendLine writes
				// Environment.NewLine ("\r\n" on Windows, "\n" elsewhere). The Count check above
				// guarantees at least one line, so the length never goes below zero.
				string columns = columnSchema.ToString(0, columnSchema.Length - Environment.NewLine.Length);
				// Replace affects every occurrence of each placeholder in the template.
				var mapping = mappingResource.Replace("$ClassName$", "ContactExtension").Replace("$Columns$", columns);
				string directoryName = Path.GetDirectoryName("Mapping/PELDEBEX.ServerCluster.Extension.Contact.hbm.xml");
				// Creates the relative Mapping folder on first use so that WriteAllText does not
				// fail.
				if (!Directory.Exists(directoryName))
					Directory.CreateDirectory(directoryName);
				// Overwrites the whole file with the new column list.
				File.WriteAllText("Mapping/PELDEBEX.ServerCluster.Extension.Contact.hbm.xml", mapping);
			}
			else if (updateContact && File.Exists("Mapping/PELDEBEX.ServerCluster.Extension.Contact.hbm.xml"))
				File.Delete("Mapping/PELDEBEX.ServerCluster.Extension.Contact.hbm.xml");

			// Same write-or-delete rule as contacts, applied to the company file.
			columnSchema = new StringBuilder();
			foreach (var companyMeta in companyMetas)
			{
				if (companyMeta.DataType == DataType.新增文本 || companyMeta.DataType == DataType.新增多行文本 || companyMeta.DataType == DataType.PickList || companyMeta.DataType == DataType.MultiSelectPickList)
					columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}"" length=""{3}""/>", companyMeta.Name, companyMeta.ColumnName, GetMappingType(companyMeta.DataType),
											  companyMeta.ColumnLength);
				else
					columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}""/>", companyMeta.Name, companyMeta.ColumnName, GetMappingType(companyMeta.DataType));
				columnSchema.AppendLine();
			}
			// Writes only when the company parameter is non-empty; deletion further down also
			// needs the company flag.
			if (companyMetas.Count > 0)
			{
				string columns = columnSchema.ToString(0, columnSchema.Length - Environment.NewLine.Length);
				var mapping = mappingResource.Replace("$ClassName$", "CompanyExtension").Replace("$Columns$", columns);
				string directoryName = Path.GetDirectoryName("Mapping/PELDEBEX.ServerCluster.Extension.Company.hbm.xml");
				if (!Directory.Exists(directoryName))
					Directory.CreateDirectory(directoryName);
				File.WriteAllText("Mapping/PELDEBEX.ServerCluster.Extension.Company.hbm.xml", mapping);
			}
			else if (updateCompany && File.Exists("Mapping/PELDEBEX.ServerCluster.Extension.Company.hbm.xml"))
				File.Delete("Mapping/PELDEBEX.ServerCluster.Extension.Company.hbm.xml");

			// The loop and the Count check both read the parameter, so a concurrent update cannot
			// mix its list into this one. When only another entity is updated, the parameter is an
			// empty list, so nothing is written or deleted and the existing project mapping file
			// stays on disk. ProjectMetas is null until a project update has stored a list, and
			// then the whole block is skipped.
			if (ProjectMetas != null)
			{
				// Fresh builder so the company columns are not carried into the project mapping.
				columnSchema = new StringBuilder();
				foreach (var projectMeta in projectMetas)
				{
					if (projectMeta.DataType == DataType.新增文本 || projectMeta.DataType == DataType.新增多行文本 || projectMeta.DataType == DataType.PickList || projectMeta.DataType == DataType.MultiSelectPickList)
						columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}"" length=""{3}""/>", projectMeta.Name, projectMeta.ColumnName,
												  GetMappingType(projectMeta.DataType), projectMeta.ColumnLength);
					else
						columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}""/>", projectMeta.Name, projectMeta.ColumnName, GetMappingType(projectMeta.DataType));
					columnSchema.AppendLine();
				}
				if (projectMetas.Count > 0)
				{
					string columns = columnSchema.ToString(0, columnSchema.Length - Environment.NewLine.Length);
					var mapping = mappingResource.Replace("$ClassName$", "ProjectExtension").Replace("$Columns$", columns);
					string directoryName = Path.GetDirectoryName("Mapping/PELDEBEX.ServerCluster.Extension.Project.hbm.xml");
					if (!Directory.Exists(directoryName))
						Directory.CreateDirectory(directoryName);
					File.WriteAllText("Mapping/PELDEBEX.ServerCluster.Extension.Project.hbm.xml", mapping);
				}
				else if (updateProject && File.Exists("Mapping/PELDEBEX.ServerCluster.Extension.Project.hbm.xml"))
					File.Delete("Mapping/PELDEBEX.ServerCluster.Extension.Project.hbm.xml");
			}
			// Same rule as the project block: the parameter drives the loop, the parameter's
			// Count decides whether to write, and the flag decides whether to delete.
			if (OpportunityMetas != null)
			{
				columnSchema = new StringBuilder();
				foreach (var opportunityMeta in opportunityMetas)
				{
					if (opportunityMeta.DataType == DataType.新增文本 || opportunityMeta.DataType == DataType.新增多行文本 || opportunityMeta.DataType == DataType.PickList || opportunityMeta.DataType == DataType.MultiSelectPickList)
						columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}"" length=""{3}""/>", opportunityMeta.Name, opportunityMeta.ColumnName,
												  GetMappingType(opportunityMeta.DataType), opportunityMeta.ColumnLength);
					else
						columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}""/>", opportunityMeta.Name, opportunityMeta.ColumnName, GetMappingType(opportunityMeta.DataType));
					columnSchema.AppendLine();
				}
				if (opportunityMetas.Count > 0)
				{
					string columns = columnSchema.ToString(0, columnSchema.Length - Environment.NewLine.Length);
					var mapping = mappingResource.Replace("$ClassName$", "OpportunityExtension").Replace("$Columns$", columns);
					string directoryName = Path.GetDirectoryName("Mapping/PELDEBEX.ServerCluster.Extension.Opportunity.hbm.xml");
					if (!Directory.Exists(directoryName))
						Directory.CreateDirectory(directoryName);
					File.WriteAllText("Mapping/PELDEBEX.ServerCluster.Extension.Opportunity.hbm.xml", mapping);
				}
				else if (updateOpportunity && File.Exists("Mapping/PELDEBEX.ServerCluster.Extension.Opportunity.hbm.xml"))
					File.Delete("Mapping/PELDEBEX.ServerCluster.Extension.Opportunity.hbm.xml");
			}
			// Same rule as the project and opportunity blocks, applied to the task file; skipped
			// while no task list has been stored.
			if (TaskMetas != null)
			{
				columnSchema = new StringBuilder();
				foreach (var taskMeta in taskMetas)
				{
					if (taskMeta.DataType == DataType.新增文本 || taskMeta.DataType == DataType.新增多行文本 || taskMeta.DataType == DataType.PickList || taskMeta.DataType == DataType.MultiSelectPickList)
						columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}"" length=""{3}""/>", taskMeta.Name, taskMeta.ColumnName, GetMappingType(taskMeta.DataType),
												  taskMeta.ColumnLength);
					else
						columnSchema.AppendFormat(@"<property name=""{0}"" column=""{1}"" type=""{2}""/>", taskMeta.Name, taskMeta.ColumnName, GetMappingType(taskMeta.DataType));
					columnSchema.AppendLine();
				}
				if (taskMetas.Count > 0)
				{
					string columns = columnSchema.ToString(0, columnSchema.Length - Environment.NewLine.Length);
					var mapping = mappingResource.Replace("$ClassName$", "TaskExtension").Replace("$Columns$", columns);
					string directoryName = Path.GetDirectoryName("Mapping/PELDEBEX.ServerCluster.Extension.Task.hbm.xml");
					if (!Directory.Exists(directoryName))
						Directory.CreateDirectory(directoryName);
					File.WriteAllText("Mapping/PELDEBEX.ServerCluster.Extension.Task.hbm.xml", mapping);
				}
				else if (updateTask && File.Exists("Mapping/PELDEBEX.ServerCluster.Extension.Task.hbm.xml"))
					File.Delete("Mapping/PELDEBEX.ServerCluster.Extension.Task.hbm.xml");
			}

			// Runs after all five blocks, so the config lists exactly the mapping files that now
			// exist, including ones left over from earlier calls.
			UpdateSqlObjectFile("Mapping/PELDEBEX.ServerCluster.Extension.Contact.hbm.xml", "Mapping/PELDEBEX.ServerCluster.Extension.Company.hbm.xml",
								"Mapping/PELDEBEX.ServerCluster.Extension.Project.hbm.xml", "Mapping/PELDEBEX.ServerCluster.Extension.Opportunity.hbm.xml", "Mapping/PELDEBEX.ServerCluster.Extension.Task.hbm.xml");
		}

		private static void UpdateSqlObjectFile(String contactFilePath, String companyFilePath, String projectFilePath, String opportunityFilePath, String taskFilePath)
		{
			// Template with a $SqlFilePath$ placeholder for the list of mapping files.
			string sqlObjectFile = Resources.ExtensionSqlObjects;
			var sqlFilePath = new StringBuilder();
			if (File.Exists(contactFilePath))
			{
				// Order in the output is fixed: contact, company, project, opportunity, task, each
				// only if its file exists.
				sqlFilePath.AppendFormat(@"<value>file://{0}</value>", contactFilePath);
				sqlFilePath.AppendLine();
			}
			if (File.Exists(companyFilePath))
			{
				sqlFilePath.AppendFormat(@"<value>file://{0}</value>", companyFilePath);
				sqlFilePath.AppendLine();
			}
			if (File.Exists(projectFilePath))
			{
				sqlFilePath.AppendFormat(@"<value>file://{0}</value>", projectFilePath);
				sqlFilePath.AppendLine();
			}
			if (File.Exists(opportunityFilePath))
			{
				sqlFilePath.AppendFormat(@"<value>file://{0}</value>", opportunityFilePath);
				sqlFilePath.AppendLine();
			}
			if (File.Exists(taskFilePath))
			{
				sqlFilePath.AppendFormat(@"<value>file://{0}</value>", taskFilePath);
				sqlFilePath.AppendLine();
			}

			if (sqlFilePath.Length > 0)
			{
				sqlObjectFile = sqlObjectFile.Replace("$SqlFilePath$", string.Format(Resources.MappingResources, sqlFilePath.ToString().TrimEnd()));
				File.WriteAllText(ExtensionDaoFilePath, sqlObjectFile);
			}
			else
			{
				// With no mapping files, the placeholder is removed and the wrapper from
				// MappingResources is left out entirely.
				sqlObjectFile = sqlObjectFile.Replace("$SqlFilePath$", string.Empty);
				File.WriteAllText(ExtensionDaoFilePath, sqlObjectFile);
			}
			// Replaces the container so that later DAO lookups see the new mapping files, then
			// disposes the previous one, which closes its session factory. The Context getter reads
			// the field without this lock, so a thread may still receive the previous container
			// until the assignment completes.
			lock (SynObj)
			{
				// Held before the new container is built, so the old one is disposed only after
				// the field points to its replacement.
				var previous = _applicationContext as IDisposable;
				_applicationContext = new XmlApplicationContext(ExtensionDaoFilePath);
				if (previous != null)
					previous.Dispose();
			}
		}

		/// <summary>
		/// Maps a field DataType to the type name written into the mapping's type attribute.
		/// </summary>
		private static string GetMappingType(DataType dataType)
		{
			// An exception thrown here comes from inside one of the loops, after the metadata
			// lists are stored and any earlier entity's file is written, so the stored lists and
			// the files on disk can end up out of step.
			switch (dataType)
			{
				case DataType.FormulaDecimal:
				case DataType.FormulaString:
				case DataType.Number:
				case DataType.Currency:
				case DataType.PickList:
				case DataType.Lookup:
				case DataType.Checkbox:
				case DataType.ReferenceDetail:
				case DataType.Date:
				case DataType.DateTime:
				case DataType.新增文本:
				case DataType.新增多行文本:
					// These cases use the enum member's own name as the type name.
					return dataType.ToString();
				case DataType.Percent:
				case DataType.Email:
				case DataType.Text:
					// Percent, Email and Text all map to the same Text type name.
					return DataType.Text.ToString();
				case DataType.MultiSelectPickList:
					// MultiSelectPickList is mapped as Int32 while still receiving the length
					// attribute from VerifySchemaExtension.
					return "Int32";
				default:
					// Any DataType not listed above stops the schema update at this point.
					throw new ArgumentOutOfRangeException(@"此类型暂不支持");
			}
		}
	}
}
