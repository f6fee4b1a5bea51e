// Stand-in for the host program's library (ModuleShared): the data store, sqlite-net on ads.db. A
// [TextBlob] property is written as JSON into its named string property on Add/Update and read back
// on Get/Find.
using System.Reflection;
using Newtonsoft.Json;
using SQLite;
using SQLiteNetExtensions.Attributes;

namespace ModuleShared
{
    public interface IDataStoreProvider
    {
        void RegisterRecordType<T>();
        IEnumerable<T> Get<T>();
        T Find<T>(object primaryKey);
        void Add(object record);
        void Update(object record);
        void Delete(object record);
    }

    public class SqliteDataStore(string path) : IDataStoreProvider
    {
        private readonly SQLiteConnection db = new(path);

        public void RegisterRecordType<T>()
        {
            lock (db)
                db.CreateTable(typeof(T));
        }

        public IEnumerable<T> Get<T>()
        {
            lock (db)
                return db.Query(db.GetMapping(typeof(T)), $"select * from \"{db.GetMapping(typeof(T)).TableName}\"").Select(r => (T)ReadBlobs(r)).ToList();
        }

        public T Find<T>(object primaryKey)
        {
            lock (db)
                return (T)ReadBlobs(db.Find(primaryKey, db.GetMapping(typeof(T))));
        }

        public void Add(object record)
        {
            lock (db)
                db.Insert(WriteBlobs(record));
        }

        public void Update(object record)
        {
            lock (db)
                db.Update(WriteBlobs(record));
        }

        public void Delete(object record)
        {
            lock (db)
                db.Delete(record);
        }

        private static IEnumerable<(PropertyInfo Value, PropertyInfo Blob)> Blobs(Type type) =>
            type.GetProperties()
                .Select(p => (Value: p, Attribute: p.GetCustomAttribute<TextBlobAttribute>()))
                .Where(p => p.Attribute != null)
                .Select(p => (p.Value, type.GetProperty(p.Attribute.BlobPropertyName)));

        private static object WriteBlobs(object record)
        {
            foreach (var (value, blob) in Blobs(record.GetType()))
                blob.SetValue(record, JsonConvert.SerializeObject(value.GetValue(record)));
            return record;
        }

        private static object ReadBlobs(object record)
        {
            if (record == null)
                return null;
            foreach (var (value, blob) in Blobs(record.GetType()))
            {
                var text = (string)blob.GetValue(record);
                if (!string.IsNullOrEmpty(text))
                    value.SetValue(record, JsonConvert.DeserializeObject(text, value.PropertyType));
            }
            return record;
        }
    }
}

namespace SQLiteNetExtensions.Attributes
{
    /// <summary>
    /// In SQLiteNetExtensions, TextBlobAttribute derives from RelationshipAttribute, itself an
    /// IgnoreAttribute, names the string column through TextProperty and is filled by the library's
    /// WithChildren methods; this stub derives straight from IgnoreAttribute, names it
    /// BlobPropertyName and serializes nothing itself, leaving that to SqliteDataStore.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class TextBlobAttribute(string blobPropertyName) : IgnoreAttribute
    {
        public string BlobPropertyName { get; } = blobPropertyName;
    }
}
