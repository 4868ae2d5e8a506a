// Stand-in for Google.Cloud.Firestore, which is not served here: a local document store, one JSON
// file a document, <folder>/<collection>/<document>.json, the folder from the environment variable
// FIRESTORE_DATA, else ./Firestore. Only the members that okxWorker calls.
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Google.Cloud.Firestore
{
    public class FirestoreDb
    {
        readonly string _folder;

        FirestoreDb(string folder) { _folder = folder; }

        public static FirestoreDb Create(string projectId) =>
            new FirestoreDb(Environment.GetEnvironmentVariable("FIRESTORE_DATA") ?? "Firestore");

        public CollectionReference Collection(string path) => new CollectionReference(Path.Combine(_folder, path));
    }

    public class CollectionReference
    {
        readonly string _folder;

        internal CollectionReference(string folder) { _folder = folder; }

        public DocumentReference Document(string path) => new DocumentReference(Path.Combine(_folder, path + ".json"));
    }

    public class SetOptions
    {
        public static SetOptions MergeAll { get; } = new SetOptions();
        public static SetOptions Overwrite { get; } = new SetOptions();
    }

    public class DocumentReference
    {
        static readonly object _lock = new object();
        readonly string _file;

        internal DocumentReference(string file) { _file = file; }

        public Task<DocumentSnapshot> GetSnapshotAsync()
        {
            lock (_lock)
                return Task.FromResult(new DocumentSnapshot(File.Exists(_file) ? Read() : null));
        }

        /// <summary>
        /// Overwrite replaces the document; MergeAll merges maps field by field at every depth and
        /// replaces arrays. A missing document is created.
        /// </summary>
        public Task SetAsync(object documentData, SetOptions options)
        {
            lock (_lock)
            {
                JObject data = JObject.FromObject(documentData);
                if (options == SetOptions.MergeAll && File.Exists(_file))
                {
                    JObject old = Read();
                    old.Merge(data, new JsonMergeSettings
                    {
                        MergeArrayHandling = MergeArrayHandling.Replace,
                        MergeNullValueHandling = MergeNullValueHandling.Merge,
                    });
                    data = old;
                }
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_file))!);
                File.WriteAllText(_file, data.ToString());
            }
            return Task.CompletedTask;
        }

        JObject Read() => JsonConvert.DeserializeObject<JObject>(File.ReadAllText(_file),
            new JsonSerializerSettings { DateParseHandling = DateParseHandling.None })!;
    }

    public class DocumentSnapshot
    {
        readonly JObject? _data;

        internal DocumentSnapshot(JObject? data) { _data = data; }

        public bool Exists => _data != null;

        public bool ContainsField(string path) => _data?.ContainsKey(path) ?? false;

        public T GetValue<T>(string path)
        {
            object value = ToPlain(_data?[path] ?? throw new InvalidOperationException($"Field {path} not found."));
            return value is T t ? t : (T)Convert.ChangeType(value, typeof(T));
        }

        /// <summary>
        /// Maps come back as Dictionary&lt;string, object&gt;, arrays as List&lt;object&gt;, whole
        /// numbers as long and others as double; null for a missing document.
        /// </summary>
        public Dictionary<string, object> ToDictionary() => _data == null ? null : (Dictionary<string, object>)ToPlain(_data);

        static object ToPlain(JToken token) => token switch
        {
            JObject map => map.Properties().ToDictionary(p => p.Name, p => ToPlain(p.Value)),
            JArray array => array.Select(ToPlain).ToList(),
            JValue { Type: JTokenType.Integer } value => (long)value,
            JValue { Type: JTokenType.Float } value => (double)value,
            JValue value => value.Value,
            _ => null,
        };
    }
}
