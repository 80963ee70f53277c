// Small working replacement of the maker's data and service libraries: the SQLite table base and
// data access layer over sqlite-net, the base intent service, the web API base (ExplorerLib) and
// the shared constants (PxtCore.Common, PxtShared).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using SQLite;

namespace PxtDroidCore
{
    public class SQLiteTableBase
    {
        [PrimaryKey, AutoIncrement]
        public int ID { get; set; }

        [Indexed]
        public string Key { get; set; }
    }

    public class DataAccessLayer
    {
        public DataAccessLayer(string path, bool storeDateTimeAsTicks)
        {
            Database = new SQLiteConnection(path, storeDateTimeAsTicks);
        }

        public SQLiteConnection Database { get; }

        /// <summary>The row with that key, or a new T with ID 0; throws when the table is missing.</summary>
        public T GetItem<T>(string key) where T : SQLiteTableBase, new()
        {
            lock (Database) return Database.Table<T>().Where(x => x.Key == key).FirstOrDefault() ?? new T();
        }

        /// <summary>Saves by Key: 1 inserted, 2 updated, 0 failed.</summary>
        public int SaveItem<T>(T item) where T : SQLiteTableBase, new()
        {
            try
            {
                lock (Database)
                {
                    var stored = GetItem<T>(item.Key);
                    if (stored.ID != 0)
                    {
                        item.ID = stored.ID;
                        Database.Update(item);
                        return 2;
                    }
                    return Database.Insert(item) == 1 ? 1 : 0;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public List<T> QueryRecords<T>(string query, params object[] args) where T : new()
        {
            lock (Database) return Database.Query<T>(query, args);
        }

        public int Execute(string query, params object[] args)
        {
            lock (Database) return Database.Execute(query, args);
        }

        /// <summary>The first column of the first row; default(T) when the statement fails.</summary>
        public T ExecuteScalerValue<T>(string query, params object[] args)
        {
            try
            {
                lock (Database) return Database.ExecuteScalar<T>(query, args);
            }
            catch (Exception)
            {
                return default(T);
            }
        }
    }

    public class BaseIntentService : IntentService
    {
        public BaseIntentService(string name) : base(name) { }

        /// <summary>The command the intent names, empty when none.</summary>
        public string ServiceCommand { get; private set; }
        public bool IsWakeLockHeld { get; private set; }

        protected override void OnHandleIntent(Intent intent)
        {
            ServiceCommand = intent.GetStringExtra("ServiceCmd") ?? "";
        }

        public void AcquireWakeLock() { IsWakeLockHeld = true; }
        public void ReleaseWakeLock() { IsWakeLockHeld = false; }

        public void BroadcastCompletion(string action, int status, int resultCode)
        {
            var intent = new Intent(action);
            intent.PutExtra("Status", status);
            BroadcastCompletion(intent, resultCode);
        }

        public void BroadcastCompletion(Intent intent, int resultCode)
        {
            intent.PutExtra("ResultCode", resultCode);
            SendBroadcast(intent);
        }
    }
}

namespace ExplorerLib
{
    /// <summary>Posts Input as JSON to GetApiUrl() and reads Output from the answer.</summary>
    public class WebApiBase<TI, TO>
    {
        static readonly HttpClient http = new HttpClient();
        static readonly JsonSerializerOptions options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };

        public WebApiBase(string apiName) : this(apiName, "") { }

        public WebApiBase(string apiName, string apiUrl)
        {
            ApiName = apiName;
            ApiUrl = apiUrl;
        }

        public string ApiName { get; set; }
        public string ApiUrl { get; set; }
        public TI Input { get; set; }
        public TO Output { get; set; }
        public TI In { get { return Input; } set { Input = value; } }
        public TO Out { get { return Output; } set { Output = value; } }
        /// <summary>The HTTP status of the last call; 0 when the server could not be reached.</summary>
        public int ResultCode { get; set; }

        public virtual string GetApiUrl() { return ApiUrl + ApiName; }
        public virtual void OnPreparingRequestHeader(WebHeaderCollection headers) { }

        public void Execute(HttpWebRequest webRequest, bool isPost, int timeoutSeconds)
        {
            ExecuteAsync(webRequest, isPost, timeoutSeconds).GetAwaiter().GetResult();
        }

        public async Task ExecuteAsync(HttpWebRequest webRequest, bool isPost, int timeoutSeconds)
        {
            try
            {
                var headers = new WebHeaderCollection();
                OnPreparingRequestHeader(headers);
                var request = new HttpRequestMessage(HttpMethod.Post, GetApiUrl())
                {
                    Content = new StringContent(JsonSerializer.Serialize(Input), Encoding.UTF8, "application/json")
                };
                foreach (string name in headers) request.Headers.TryAddWithoutValidation(name, headers[name]);
                using (var cts = new System.Threading.CancellationTokenSource(TimeSpan.FromSeconds(timeoutSeconds)))
                using (var response = await http.SendAsync(request, cts.Token).ConfigureAwait(false))
                {
                    ResultCode = (int)response.StatusCode;
                    if (response.IsSuccessStatusCode)
                    {
                        Output = JsonSerializer.Deserialize<TO>(await response.Content.ReadAsStringAsync().ConfigureAwait(false), options);
                    }
                }
            }
            catch (Exception)
            {
                ResultCode = 0;
            }
        }

        /// <summary>Saves the body at url to path and gives the HTTP status; 0 when it fails.</summary>
        public async Task<int> DownloadFileAsync(string url, string path, object sender, PxtDroidCore.FileTransferProgressIndicator progressHandler)
        {
            try
            {
                using (var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    if (response.IsSuccessStatusCode)
                    {
                        using (var file = File.Create(path))
                        {
                            await response.Content.CopyToAsync(file).ConfigureAwait(false);
                        }
                        progressHandler?.Invoke(sender, 100);
                    }
                    return (int)response.StatusCode;
                }
            }
            catch (Exception)
            {
                return 0;
            }
        }
    }
}

namespace PxtCore.Common
{
    public static class PxtConstants
    {
        public const string AttachmentExtraName = "docUrl";
    }
}

namespace PxtShared
{
    public enum PublicMsgAttachmentTypes
    {
        PublicMsgAttType_Normal = 1
    }
}
