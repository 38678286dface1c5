/*
 * Runs the contact extension store end to end. MetaServices acts as the global Spring context and
 * as all five meta services at once. Main registers it, has ExtensionDaoFactory rebuild its schema
 * from those services, then takes the contact dao through New, Save, Load, LoadAll, Delete and a
 * final Load. Registration has to come before Reset, because Reset reads the field definitions
 * from whatever context is registered at that moment.
 */
using System;
using System.Collections.Generic;
using PELDEBEX.ServerCluster.MetaData;
using Spring.Context;
using Spring.Context.Support;

namespace PELDEBEX.ServerCluster.Extension.Example
{
    /// <summary>
    /// The caller's meta services: a few contact fields, one company field, no others.
    /// </summary>
    public class MetaServices : IApplicationContext, IContactMetaService, ICompanyMetaService, IProjectMetaService, IOpportunityMetaService, ITaskMetaService
    {
        public object GetObject(string name)
        {
            // Every name resolves to this one object, whatever service is asked for, since it
            // implements each meta-service interface itself.
            return this;
        }

        /// <summary>
        /// includeRemoved is ignored. The four fields here become the contact kind's custom fields,
        /// and only Nickname is given a column length; the rest leave it at 0.
        /// </summary>
        IList<ContactMeta> IContactMetaService.LoadAll(bool includeRemoved)
        {
            return new List<ContactMeta>
            {
                new ContactMeta { Name = "Nickname", ColumnName = "Nickname", DataType = DataType.新增文本, ColumnLength = 50 },
                new ContactMeta { Name = "Score", ColumnName = "Score", DataType = DataType.Number },
                new ContactMeta { Name = "Birthday", ColumnName = "Birthday", DataType = DataType.Date },
                new ContactMeta { Name = "Vip", ColumnName = "Vip", DataType = DataType.Checkbox }
            };
        }

        IList<CompanyMeta> ICompanyMetaService.LoadAll(bool includeRemoved)
        {
            // The pick-list field gets its own length of 30, so text-like and pick-list fields are
            // the ones given a length in this file.
            return new List<CompanyMeta> { new CompanyMeta { Name = "Industry", ColumnName = "Industry", DataType = DataType.PickList, ColumnLength = 30 } };
        }

        IList<ProjectMeta> IProjectMetaService.LoadAll(bool includeRemoved)
        {
            // An empty list leaves this kind with no fields, and the tests expect such a kind to
            // get no mapping, with its dao's New returning null.
            return new List<ProjectMeta>();
        }

        IList<OpportunityMeta> IOpportunityMetaService.LoadAll(bool includeRemoved)
        {
            return new List<OpportunityMeta>();
        }

        IList<TaskMeta> ITaskMetaService.LoadAll(bool includeRemoved)
        {
            return new List<TaskMeta>();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            // Must run before Reset, or Reset would read metas from an earlier or absent context.
            ContextRegistry.RegisterContext(new MetaServices());
            ExtensionDaoFactory.Reset();
            IContactExtensionDao dao = new ExtensionFactory().ContactExtensionDao;

            // New yields an object holding a null slot for every mapped field and an empty Id, so
            // the first Print lists the field names without values.
            var contact = dao.New();
            Print("New", contact);
            // The caller supplies the key, and Save returns this same Id.
            contact.Id = Guid.NewGuid();
            contact.Extensions["Nickname"] = "Ann";
            // A decimal is stored for the Number field; the tests read 12.5m back unchanged.
            contact.Extensions["Score"] = 12.5m;
            contact.Extensions["Birthday"] = new DateTime(1990, 5, 17);
            contact.Extensions["Vip"] = true;
            Console.WriteLine("Save: " + dao.Save(contact));
            Print("Load", dao.Load(contact.Id));
            Console.WriteLine("LoadAll: " + dao.LoadAll().Count + " rows");
            // Delete only marks the row removed, so the Load after it still returns the fields,
            // now with IsRemoved true.
            dao.Delete(contact.Id);
            Print("Load after Delete", dao.Load(contact.Id));
        }

        private static void Print(string step, ContactExtension contact)
        {
            Console.WriteLine(step + ":");
            // Extensions holds the built-in slots such as Id alongside the custom fields, so both
            // are printed.
            foreach (var pair in contact.Extensions)
                Console.WriteLine("  " + pair.Key + " = " + pair.Value);
        }
    }
}
