/*
 * Drives the library through both the instance ExtensionFactory and the static
 * ExtensionDaoFactory, then checks the mapping files, the database columns and how each dao
 * behaves on present, missing and unmapped rows. The helpers build metas whose column name equals
 * the field name, with length 40 and a type taken from a fixed table. ContactDao redefines the
 * contact fields before returning the dao, so each test begins by setting up the schema it needs.
 * All tests share the factory's static state, so each one states every kind it relies on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using PELDEBEX.ServerCluster.MetaData;
using Spring.Context;
using Spring.Context.Support;
using Xunit;

namespace PELDEBEX.ServerCluster.Extension.Tests
{
    /// <summary>
    /// Runs through the library as a caller joins it, against the local PostgreSQL. The tests of
    /// one class run one at a time, as ExtensionDaoFactory is static and writes Mapping/ and
    /// Spring/ in the current directory.
    /// </summary>
    public class ExtensionTests
    {
        /// <summary>
        /// A path relative to the current directory; each kind gets its own file, named with the
        /// kind.
        /// </summary>
        private const string ContactMapping = "Mapping/PELDEBEX.ServerCluster.Extension.Contact.hbm.xml";

        /// <summary>
        /// Metas looks up every name here, so a name missing from this table throws
        /// KeyNotFoundException.
        /// </summary>
        private static readonly Dictionary<string, DataType> DataTypes = new Dictionary<string, DataType>
        {
            { "Nickname", DataType.新增文本 }, { "Industry", DataType.PickList }, { "Score", DataType.Number },
            { "Birthday", DataType.Date }, { "Vip", DataType.Checkbox }, { "Email", DataType.Email }
        };

        /// <summary>
        /// xUnit builds a new instance for each test, but the first test shows that this factory
        /// still reads the static state that ExtensionDaoFactory sets.
        /// </summary>
        private readonly ExtensionFactory _factory = new ExtensionFactory();

        private static List<TMeta> Metas<TMeta>(params string[] names) where TMeta : EntityMeta, new()
        {
            // Every field gets length 40, and the length test shows which data types actually
            // carry it into the mapping.
            return names.Select(name => new TMeta { Name = name, ColumnName = name, DataType = DataTypes[name], ColumnLength = 40 }).ToList();
        }

        private IContactExtensionDao ContactDao(params string[] names)
        {
            // The dao is fetched after the update, because the daos handed out follow the latest
            // update.
            _factory.UpdateExtensionSchema(Metas<ContactMeta>(names));
            return _factory.ContactExtensionDao;
        }

        private static ContactExtension Contact(IContactExtensionDao dao, string nickname)
        {
            // Relies on the kind being mapped, since New returns null for a kind without fields
            // and the next line would then throw.
            var contact = dao.New();
            contact.Id = Guid.NewGuid();
            contact.Extensions["Nickname"] = nickname;
            return contact;
        }

        private static string[] MappingFiles()
        {
            // Sorted so that the assertions do not depend on the order the file system returns.
            return Directory.GetFiles("Mapping").Select(Path.GetFileName).OrderBy(name => name).ToArray();
        }

        private static IEnumerable<XElement> ContactMappingProperties()
        {
            // Matches on LocalName so that the mapping's XML namespace does not matter.
            return XDocument.Load(ContactMapping).Descendants().Where(e => e.Name.LocalName == "property");
        }

        [Fact]
        public void FactoryHandsOutTheFiveDaosAndTheMetasOfTheLastUpdate()
        {
            var contactMetas = Metas<ContactMeta>("Nickname");
            var taskMetas = Metas<TaskMeta>("Score");
            // The five-list overload updates every kind in one call.
            ExtensionDaoFactory.UpdateExtensionSchema(contactMetas, new List<CompanyMeta>(), new List<ProjectMeta>(), new List<OpportunityMeta>(), taskMetas);

            Assert.IsType<ContactExtensionDao>(_factory.ContactExtensionDao);
            Assert.IsType<CompanyExtensionDao>(_factory.CompanyExtensionDao);
            Assert.IsType<ProjectExtensionDao>(_factory.ProjectExtensionDao);
            Assert.IsType<OpportunityExtensionDao>(_factory.OpportunityExtensionDao);
            Assert.IsType<TaskExtensionDao>(_factory.TaskExtensionDao);
            // Same checks reference identity: the factory keeps the very lists it was given, not
            // copies.
            Assert.Same(contactMetas, _factory.ContactMetas);
            Assert.Same(taskMetas, _factory.TaskMetas);
            Assert.Empty(_factory.CompanyMetas);
        }

        [Fact]
        public void UpdateOfOneKindWritesItsMappingAndTableAndLeavesTheOthers()
        {
            var companyMetas = Metas<CompanyMeta>("Industry");
            // The company kind is set first so the checks below can show that the contact updates
            // leave it alone.
            ExtensionDaoFactory.UpdateExtensionSchema(companyMetas);
            var dao = (ContactExtensionDao)ContactDao("Nickname", "Score", "Birthday");

            var properties = ContactMappingProperties().Select(e => (string)e.Attribute("name"));
            // The built-in IsRemoved and Timestamp come first, then the fields in meta order; Id
            // is not among these property elements.
            Assert.Equal(new[] { "IsRemoved", "Timestamp", "Nickname", "Score", "Birthday" }, properties);
            using (var session = dao.SessionFactory.OpenSession())
            {
                // PostgreSQL keeps unquoted names in lower case, hence "contactextension". Subset,
                // not Equal, since the table may still hold columns from earlier updates.
                var columns = session.CreateSQLQuery("select column_name from information_schema.columns where table_name = :table")
                    .SetString("table", "contactextension").List<string>();
                Assert.Subset(new HashSet<string>(columns), new HashSet<string> { "id", "nickname", "score", "birthday" });
            }
            Assert.Same(companyMetas, _factory.CompanyMetas);
            Assert.Contains("PELDEBEX.ServerCluster.Extension.Company.hbm.xml", MappingFiles());

            // An empty list for a kind closes the session factory its old dao used and deletes
            // that kind's mapping, while the company mapping remains.
            ExtensionDaoFactory.UpdateExtensionSchema(new List<ContactMeta>());
            Assert.True(dao.SessionFactory.IsClosed);
            Assert.False(File.Exists(ContactMapping));
            Assert.Contains("PELDEBEX.ServerCluster.Extension.Company.hbm.xml", MappingFiles());
        }

        [Fact]
        public void UpdateOfAllKindsWritesTheNonEmptyAndDeletesTheEmpty()
        {
            ExtensionDaoFactory.UpdateExtensionSchema(Metas<ContactMeta>("Nickname"), Metas<CompanyMeta>("Industry"), Metas<ProjectMeta>("Score"),
                Metas<OpportunityMeta>("Score"), Metas<TaskMeta>("Birthday"));
            // One mapping file for each of the five kinds.
            Assert.Equal(5, MappingFiles().Length);

            ExtensionDaoFactory.UpdateExtensionSchema(new List<ContactMeta>(), Metas<CompanyMeta>("Industry"), new List<ProjectMeta>(),
                new List<OpportunityMeta>(), new List<TaskMeta>());
            // Only the kind that still has fields keeps a file, and the emptied project kind's New
            // now returns null.
            Assert.Equal(new[] { "PELDEBEX.ServerCluster.Extension.Company.hbm.xml" }, MappingFiles());
            Assert.NotNull(_factory.CompanyExtensionDao.New());
            Assert.Null(_factory.ProjectExtensionDao.New());
        }

        [Fact]
        public void ResetLoadsTheMetasOfTheServicesInTheGlobalContext()
        {
            // Only contacts and tasks get fields; the other services return empty lists.
            var services = new MetaServices { Contacts = Metas<ContactMeta>("Nickname", "Vip"), Tasks = Metas<TaskMeta>("Score") };
            ContextRegistry.RegisterContext(services);

            // Reads the metas from the context registered just above, so the registration has to
            // come first.
            ExtensionDaoFactory.Reset();

            Assert.Same(services.Contacts, _factory.ContactMetas);
            Assert.Same(services.Tasks, _factory.TaskMetas);
            // Kinds with no fields get no mapping file.
            Assert.Equal(new[] { "PELDEBEX.ServerCluster.Extension.Contact.hbm.xml", "PELDEBEX.ServerCluster.Extension.Task.hbm.xml" }, MappingFiles());
            Assert.Contains("Vip", _factory.ContactExtensionDao.New().Extensions.Keys);
        }

        [Fact]
        public void NewGivesABlankObjectWithEveryMappedField()
        {
            var contact = ContactDao("Nickname", "Score").New();

            // A fresh object has Guid.Empty and false for its built-in values, and a present but
            // null slot for every field.
            Assert.Equal(Guid.Empty, contact.Id);
            Assert.False(contact.IsRemoved);
            Assert.Null(contact.Extensions["Nickname"]);
            Assert.Null(contact.Extensions["Score"]);
        }

        [Fact]
        public void SaveAndSaveOrUpdateStoreTheFieldsWithTheTrimmedUtcTime()
        {
            var dao = ContactDao("Nickname", "Score", "Birthday", "Vip");
            // One second of slack, because the stored time is cut to the second. A start at
            // 12:00:05.7 can yield a stamp of 12:00:05.0, which still lies above the lower bound
            // of 12:00:04.7.
            var before = DateTime.UtcNow.AddSeconds(-1);
            var contact = Contact(dao, "Ann");
            contact.Extensions["Score"] = 12.5m;
            contact.Extensions["Birthday"] = new DateTime(1990, 5, 17);
            contact.Extensions["Vip"] = true;

            Assert.Equal(contact.Id, dao.Save(contact));
            var loaded = dao.Load(contact.Id);
            Assert.Equal("Ann", loaded.Extensions["Nickname"]);
            Assert.Equal(12.5m, loaded.Extensions["Score"]);
            Assert.Equal(new DateTime(1990, 5, 17), loaded.Extensions["Birthday"]);
            Assert.Equal(true, loaded.Extensions["Vip"]);
            Assert.InRange(loaded.Timestamp, before, DateTime.UtcNow);
            // A zero remainder proves the stored time was trimmed to whole seconds.
            Assert.Equal(0, loaded.Timestamp.Ticks % TimeSpan.TicksPerSecond);

            loaded.Extensions["Nickname"] = "Bea";
            // SaveOrUpdate updates the row that already exists here, and for the new object below
            // it inserts a row.
            dao.SaveOrUpdate(loaded);
            var inserted = Contact(dao, "Cid");
            dao.SaveOrUpdate(inserted);
            Assert.Equal("Bea", dao.Load(contact.Id).Extensions["Nickname"]);
            Assert.Equal("Cid", dao.Load(inserted.Id).Extensions["Nickname"]);
        }

        [Fact]
        public void LoadAndGetReadARowAndDifferOnAMissingOne()
        {
            var dao = ContactDao("Nickname", "Score");
            var contact = Contact(dao, "Ann");
            dao.Save(contact);
            var missing = Guid.NewGuid();

            Assert.Equal("Ann", dao.Load(contact.Id).Extensions["Nickname"]);
            Assert.Equal("Ann", dao.Get(contact.Id).Extensions["Nickname"]);
            // A missing row gives an object with the asked-for Id and null fields from Load, but
            // empty Extensions from Get.
            var blank = dao.Load(missing);
            Assert.Equal(missing, blank.Id);
            Assert.Null(blank.Extensions["Score"]);
            Assert.Empty(dao.Get(missing).Extensions);
        }

        [Fact]
        public void LoadAllAndLoadAllByIdsReadManyRowsInBatches()
        {
            var dao = ContactDao("Nickname");
            var first = Contact(dao, "Ann");
            var last = Contact(dao, "Bea");
            dao.Save(first);
            dao.Save(last);

            var allIds = dao.LoadAll().Select(c => c.Id).ToList();
            Assert.Contains(first.Id, allIds);
            Assert.Contains(last.Id, allIds);
            var ids = new List<Guid> { first.Id };
            // 2000 unknown ids sit between the two real ones, so the query spans several batches
            // yet finds just two rows, sorted because their order is not fixed.
            ids.AddRange(Enumerable.Range(0, 2000).Select(i => Guid.NewGuid()));
            ids.Add(last.Id);
            var loaded = dao.LoadAllByIds(ids);
            Assert.Equal(new[] { "Ann", "Bea" }, loaded.Select(c => (string)c.Extensions["Nickname"]).OrderBy(n => n));
        }

        [Fact]
        public void ReplicateOverwritesARowAndDeleteMarksItRemoved()
        {
            var dao = ContactDao("Nickname");
            var contact = Contact(dao, "Ann");
            dao.Save(contact);
            var copy = Contact(dao, "Bea");
            copy.Id = contact.Id;

            // The copy shares the saved Id, so Replicate replaces the stored values.
            dao.Replicate(copy);
            Assert.Equal("Bea", dao.Load(contact.Id).Extensions["Nickname"]);

            dao.Delete(contact.Id);
            // Deleting an id that was never saved must not throw.
            dao.Delete(Guid.NewGuid());
            var removed = dao.Load(contact.Id);
            Assert.True(removed.IsRemoved);
            Assert.Equal("Bea", removed.Extensions["Nickname"]);
            // LoadAll still returns the row that was marked removed.
            Assert.Contains(dao.LoadAll(), c => c.Id == contact.Id);
        }

        [Fact]
        public void AKindWithNoMappingGivesEmptyResults()
        {
            // No names leave the contact kind without a mapping, so reads come back null, empty or
            // Guid.Empty and writes do nothing without throwing.
            var dao = ContactDao();
            var contact = new ContactExtension { Id = Guid.NewGuid() };

            Assert.Null(dao.New());
            Assert.Empty(dao.LoadAll());
            Assert.Empty(dao.LoadAllByIds(new[] { contact.Id }));
            Assert.Null(dao.Load(contact.Id));
            Assert.Null(dao.Get(contact.Id));
            Assert.Equal(Guid.Empty, dao.Save(contact));
            dao.SaveOrUpdate(contact);
            dao.Replicate(contact);
            dao.Delete(contact.Id);
        }

        [Fact]
        public void AnUnlistedDataTypeThrowsAndLeavesTheConfig()
        {
            ContactDao("Nickname");
            var config = File.ReadAllText("Spring/ExtensionDao.Config");
            var metas = Metas<ContactMeta>("Score");
            // 99 is not a member of DataType.
            metas[0].DataType = (DataType)99;

            Assert.Throws<ArgumentOutOfRangeException>(() => _factory.UpdateExtensionSchema(metas));
            // The config text is unchanged, so the failed update left the earlier state in place.
            Assert.Equal(config, File.ReadAllText("Spring/ExtensionDao.Config"));
        }

        [Fact]
        public void TextAndPickListFieldsCarryTheirLength()
        {
            // Only the 新增文本 and PickList fields carry their length of 40; the Email and Number
            // fields get no length attribute.
            ContactDao("Nickname", "Industry", "Email", "Score");

            var lengths = ContactMappingProperties().ToDictionary(e => (string)e.Attribute("name"), e => (string)e.Attribute("length"));
            Assert.Equal("40", lengths["Nickname"]);
            Assert.Equal("40", lengths["Industry"]);
            Assert.Null(lengths["Email"]);
            Assert.Null(lengths["Score"]);
        }

        [Fact]
        public void AFieldAddedByALaterUpdateIsStored()
        {
            // The old row is saved before Vip exists, so after the later update it reads Vip as
            // null while the new row stores true.
            var old = Contact(ContactDao("Nickname"), "Ann");
            _factory.ContactExtensionDao.Save(old);

            var dao = ContactDao("Nickname", "Vip");
            var contact = Contact(dao, "Bea");
            contact.Extensions["Vip"] = true;
            dao.Save(contact);

            Assert.Equal(true, dao.Load(contact.Id).Extensions["Vip"]);
            Assert.Null(dao.Load(old.Id).Extensions["Vip"]);
        }

        /// <summary>
        /// The caller's global context, holding the five meta services.
        /// </summary>
        private class MetaServices : IApplicationContext, IContactMetaService, ICompanyMetaService, IProjectMetaService, IOpportunityMetaService, ITaskMetaService
        {
            /// <summary>
            /// Public fields, so the test can set them and then check that the factory holds these
            /// very lists.
            /// </summary>
            public IList<ContactMeta> Contacts = new List<ContactMeta>();
            public IList<TaskMeta> Tasks = new List<TaskMeta>();

            /// <summary>
            /// Returns itself for any name, so every service lookup lands on this object.
            /// </summary>
            public object GetObject(string name)
            {
                return this;
            }

            IList<ContactMeta> IContactMetaService.LoadAll(bool includeRemoved)
            {
                return Contacts;
            }

            IList<CompanyMeta> ICompanyMetaService.LoadAll(bool includeRemoved)
            {
                return new List<CompanyMeta>();
            }

            IList<ProjectMeta> IProjectMetaService.LoadAll(bool includeRemoved)
            {
                return new List<ProjectMeta>();
            }

            IList<OpportunityMeta> IOpportunityMetaService.LoadAll(bool includeRemoved)
            {
                return new List<OpportunityMeta>();
            }

            IList<TaskMeta> ITaskMetaService.LoadAll(bool includeRemoved)
            {
                return Tasks;
            }
        }
    }
}
