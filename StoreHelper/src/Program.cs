/*
 * Runs a line-based JSON loop that serves Windows Store requests. Main reads each stdin line and
 * pulls out an id even when the line is malformed. It then parses the line and passes it to
 * Dispatch, which maps "cmd" onto one Store operation and adds id and ok to its result, or turns a
 * thrown exception into an error object. Every line goes through Emit under a lock, so command
 * responses and events raised from Store callbacks cannot interleave within a line. EnsureContext
 * creates one StoreContext on first use and every command shares it. Requests run one at a time,
 * because Main blocks on each Dispatch before reading the next line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime; // AsTask() bridging
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using Windows.ApplicationModel;
using Windows.Foundation;
using Windows.Services.Store;

// Persistent JSON-lines Windows Store proxy. Reads one request per line from stdin and
// writes one response or event per line to stdout. Hosts one StoreContext for its lifetime.
static class Program
{
    /// <summary>
    /// Purchase and DownloadUpdates cast the StoreContext to this interface to hand it a native
    /// window handle before Store UI is requested.
    /// </summary>
    [ComImport]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    [Guid("3E68D4BD-7135-4D10-8018-9FB6D9F33FA1")]
    interface IInitializeWithWindow
    {
        void Initialize(IntPtr hwnd);
    }

    const int APPMODEL_ERROR_NO_PACKAGE = 15700;
    /// <summary>
    /// Return code of the GetCurrentPackageFullName length probe when the buffer is too small;
    /// Handshake treats it as a sign of package identity.
    /// </summary>
    const int ERROR_INSUFFICIENT_BUFFER = 122;

    /// <summary>
    /// One serializer for request parsing, id extraction and Emit; responses are built from plain
    /// dictionaries and lists, so they serialize to JSON objects and arrays.
    /// </summary>
    static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
    /// <summary>
    /// Serializes stdout writes between the main loop and Store callbacks that may run on other
    /// threads.
    /// </summary>
    static readonly object OutLock = new object();
    /// <summary>
    /// Null until the first command that calls EnsureContext.
    /// </summary>
    static StoreContext _context;

    static int Main()
    {
        try
        {
            // UTF-8 encodings built with false emit no byte-order mark, so the first output line
            // is not prefixed with one.
            Console.InputEncoding = new UTF8Encoding(false);
            Console.OutputEncoding = new UTF8Encoding(false);
            string line;
            // The loop ends when stdin is closed and ReadLine returns null, and then Main returns
            // 0.
            while ((line = Console.ReadLine()) != null)
            {
                // Blank lines get no response at all.
                if (line.Trim().Length == 0) continue;

                // The id is read before full parsing, so a line that fails to parse still gets an
                // error reply with its id.
                int id = ExtractId(line);
                Dictionary<string, object> response;
                try
                {
                    var request = Json.Deserialize<Dictionary<string, object>>(line);
                    // A line holding the JSON literal null parses to no dictionary and is answered
                    // with bad_request.
                    if (request == null)
                    {
                        response = Error(id, "bad_request", "request is not a JSON object");
                    }
                    else
                    {
                        // shutdown exits the process at once with code 0 and writes no response;
                        // the return after it is not reached.
                        if (string.Equals(GetString(request, "cmd"), "shutdown"))
                        {
                            Environment.Exit(0);
                            return 0;
                        }
                        // Blocks on the async command; Dispatch catches its own exceptions, so the
                        // catch below mainly sees parse failures.
                        response = Dispatch(request).GetAwaiter().GetResult();
                    }
                }
                catch (Exception error)
                {
                    // For example, a malformed JSON line is answered with code helper_exception.
                    response = Error(id, "helper_exception", Describe(error));
                }
                if (response != null) Emit(response);
            }
        }
        catch { }
        return 0;
    }

    /// <summary>
    /// Serializing before taking the lock keeps only the write and flush serialized; the flush
    /// makes each line reach the reading process immediately instead of waiting in a buffer.
    /// </summary>
    static void Emit(Dictionary<string, object> payload)
    {
        var line = Json.Serialize(payload);
        lock (OutLock)
        {
            Console.WriteLine(line);
            Console.Out.Flush();
        }
    }

    /// <summary>
    /// Adds id and ok to the command's own dictionary in place, so a command key named id or ok
    /// would be replaced.
    /// </summary>
    static Dictionary<string, object> Ok(int id, Dictionary<string, object> payload)
    {
        payload["id"] = id;
        payload["ok"] = true;
        return payload;
    }

    /// <summary>
    /// Error replies take the shape {id, ok:false, error:{code, message}}.
    /// </summary>
    static Dictionary<string, object> Error(int id, string code, string message)
    {
        return new Dictionary<string, object>
        {
            { "id", id },
            { "ok", false },
            { "error", new Dictionary<string, object> { { "code", code }, { "message", message } } }
        };
    }

    static string Describe(Exception error)
    {
        // HResult is cast to uint so negative codes print as eight hex digits; for example,
        // -2147024891 becomes 0x80070005.
        return "0x" + ((uint)error.HResult).ToString("x8") + " " + error.GetType().Name + ": " + error.Message;
    }

    /// <summary>
    /// Parses the line a second time, separately from Main; an id that cannot be converted to int
    /// becomes 0.
    /// </summary>
    static int ExtractId(string line)
    {
        try
        {
            var request = Json.Deserialize<Dictionary<string, object>>(line);
            object id;
            if (request != null && request.TryGetValue("id", out id)) return ToInt(id);
        }
        catch { }
        // A line that is not valid JSON still has its id read from the text, such as 12 from
        // {"id":12,"cmd":.
        var match = Regex.Match(line, "\"id\"\\s*:\\s*(-?\\d+)");
        // A line with no id field gives 0.
        return match.Success ? ToInt(match.Groups[1].Value) : 0;
    }

    static object Get(Dictionary<string, object> map, string key)
    {
        object value;
        // A null map and a missing key both yield null.
        return map != null && map.TryGetValue(key, out value) ? value : null;
    }

    static string GetString(Dictionary<string, object> map, string key)
    {
        var value = Get(map, key);
        // Non-string values are converted to text, so a number 5 becomes "5".
        return value == null ? null : Convert.ToString(value);
    }

    static int ToInt(object value)
    {
        // Non-numeric strings and values outside int range give 0 instead of throwing.
        try { return Convert.ToInt32(value); }
        catch { return 0; }
    }

    static long ToLong(object value)
    {
        try
        {
            // Strings are parsed as hexadecimal.
            if (value is string)
            {
                // HexNumber does not accept a 0x prefix: "1A2B" gives 6699, but "0x1A2B" fails and
                // yields 0.
                return long.Parse((string)value, NumberStyles.HexNumber);
            }
            // JSON numbers arrive as numeric objects and are converted as decimal values.
            return Convert.ToInt64(value);
        }
        catch { return 0; }
    }

    /// <summary>
    /// A missing cmd becomes "" and falls to bad_cmd. Any exception from a command, including the
    /// ArgumentException for a missing storeId, is reported with code winrt.
    /// </summary>
    static async Task<Dictionary<string, object>> Dispatch(Dictionary<string, object> request)
    {
        var id = ToInt(Get(request, "id"));
        var cmd = GetString(request, "cmd") ?? "";
        try
        {
            switch (cmd)
            {
                case "handshake": return Ok(id, await Handshake());
                case "getProducts": return Ok(id, await GetProducts());
                case "purchase": return Ok(id, await Purchase(request));
                case "getLicenses": return Ok(id, await GetLicenses());
                case "createKey": return Ok(id, await CreateKey(request));
                case "getUpdates": return Ok(id, await GetUpdates());
                case "downloadUpdates": return Ok(id, await DownloadUpdates(request));
                default: return Error(id, "bad_cmd", "unknown cmd: " + cmd);
            }
        }
        catch (Exception error)
        {
            return Error(id, "winrt", Describe(error));
        }
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    static extern int GetCurrentPackageFullName(ref int packageFullNameLength, StringBuilder packageFullName);

    static Task<Dictionary<string, object>> Handshake()
    {
        // Detect whether the process runs with package identity.
        int packageFullNameLength = 0;
        // The first call passes a null buffer and zero length as a probe; a packaged process gets
        // ERROR_INSUFFICIENT_BUFFER and the required length written back.
        int rc = GetCurrentPackageFullName(ref packageFullNameLength, null);
        bool isPackaged = rc == ERROR_INSUFFICIENT_BUFFER || rc == 0;
        string pfn = null;
        // The second call fills the buffer; if it fails, the process is reported as unpackaged.
        if (isPackaged && packageFullNameLength > 0)
        {
            var sb = new StringBuilder(packageFullNameLength);
            if (GetCurrentPackageFullName(ref packageFullNameLength, sb) == 0)
                pfn = sb.ToString();
            else
                isPackaged = false;
        }
        // Handshake runs synchronously and wraps its result in a completed task so Dispatch can
        // await it like the other commands.
        return Task.FromResult(new Dictionary<string, object> {
            { "pfn", pfn },
            { "packaged", isPackaged }
        });
    }

    static async Task<Dictionary<string, object>> GetProducts()
    {
        // This list is the set of product kinds to return, so only Durable add-ons associated with
        // the app are requested.
        var ids = new List<string> { "Durable" };
        var result = await EnsureContext().GetAssociatedStoreProductsAsync(ids.AsReadOnly());
        // Store-side failures come back in ExtendedError rather than as exceptions, so it is
        // rethrown here to become a winrt error in Dispatch.
        if (result.ExtendedError != null) throw result.ExtendedError;

        var products = new List<Dictionary<string, object>>();
        foreach (var kvp in result.Products)
        {
            var product = kvp.Value;
            // When Price is null, both formatted and currency are sent as null.
            products.Add(new Dictionary<string, object> {
                { "storeId", product.StoreId },
                { "inAppOfferToken", product.InAppOfferToken },
                { "title", product.Title },
                { "price", new Dictionary<string, object> { { "formatted", product.Price != null ? product.Price.FormattedPrice : null }, { "currency", product.Price != null ? product.Price.CurrencyCode : null } } },
                { "inUserCollection", product.IsInUserCollection }
            });
        }
        return new Dictionary<string, object> { { "products", products } };
    }

    static async Task<Dictionary<string, object>> Purchase(Dictionary<string, object> request)
    {
        var storeId = GetString(request, "storeId");
        // A missing storeId and an empty one are rejected alike.
        if (storeId == null || storeId.Length == 0) throw new ArgumentException("storeId is required");

        // The Store purchase sheet must be attributed to an owner window.
        var context = EnsureContext();
        // hwnd may arrive as a JSON number or as a hex string such as "1A2B"; 0, or any unparsable
        // value, leaves the owner window unset.
        long hwnd = ToLong(Get(request, "hwnd"));
        if (hwnd != 0)
        {
            ((IInitializeWithWindow)(object)context).Initialize(new IntPtr(hwnd));
        }
        var status = await context.RequestPurchaseAsync(storeId);

        string statusStr;
        // Other statuses, such as network or server errors, all map to "error".
        switch (status.Status) {
            case StorePurchaseStatus.Succeeded: statusStr = "succeeded"; break;
            case StorePurchaseStatus.AlreadyPurchased: statusStr = "alreadyPurchased"; break;
            case StorePurchaseStatus.NotPurchased: statusStr = "notPurchased"; break;
            default: statusStr = "error"; break;
        }

        var r = new Dictionary<string, object> { { "status", statusStr } };
        if (status.ExtendedError != null) {
            // Sent as the signed int HResult, not in the hex form that Describe uses.
            r["extendedError"] = status.ExtendedError.HResult;
            r["extendedErrorMessage"] = status.ExtendedError.Message;
        }
        return r;
    }

    static async Task<Dictionary<string, object>> GetLicenses()
    {
        var context = EnsureContext();
        var license = await context.GetAppLicenseAsync();
        var addons = new List<Dictionary<string, object>>();

        // Iterate each add-on license.
        foreach (var kvp in license.AddOnLicenses) {
            var addOnLicense = kvp.Value;
            // An expiration in year 2900 or later is sent as null; any earlier one is sent as a
            // UTC round-trip ISO 8601 string.
            addons.Add(new Dictionary<string, object> {
                { "key", kvp.Key },
                { "offerToken", addOnLicense.InAppOfferToken },
                { "skuStoreId", addOnLicense.SkuStoreId },
                { "isActive", addOnLicense.IsActive },
                { "expirationIso", addOnLicense.ExpirationDate.Year < 2900 ? addOnLicense.ExpirationDate.UtcDateTime.ToString("o") : null }
            });
        }

        return new Dictionary<string, object> {
            { "isActive", license.IsActive },
            { "skuStoreId", license.SkuStoreId },
            { "isTrial", license.IsTrial },
            { "addons", addons }
        };
    }

    static async Task<Dictionary<string, object>> CreateKey(Dictionary<string, object> request)
    {
        var serviceTicket = GetString(request, "serviceTicket");
        var publisherUserId = GetString(request, "publisherUserId");
        if (serviceTicket == null || publisherUserId == null)
            throw new ArgumentException("serviceTicket and publisherUserId are required");
        var context = EnsureContext();
        // The returned ID string is passed back to the caller unchanged.
        var key = await context.GetCustomerCollectionsIdAsync(serviceTicket, publisherUserId);
        return new Dictionary<string, object> { { "key", key } };
    }

    // GetUpdates returns { updates: [{version, description, isRelease, isOptional}] } for the
    // app itself and registered optional store packages.
    static async Task<Dictionary<string, object>> GetUpdates()
    {
        var context = EnsureContext();
        var updates = await context.GetAppAndOptionalStorePackageUpdatesAsync();
        var arr = new List<Dictionary<string, object>>();
        foreach (var u in updates) {
            // Formatted as a dotted quad, for example 1.2.3.0.
            var v = u.Package.Id.Version;
            // description is always empty and isRelease always true; isOptional is the inverse of
            // Mandatory.
            arr.Add(new Dictionary<string, object> {
                { "version", v.Major + "." + v.Minor + "." + v.Build + "." + v.Revision },
                { "description", "" },
                { "isRelease", true },
                { "isOptional", !u.Mandatory }
            });
        }
        return new Dictionary<string, object> { { "updates", arr } };
    }

    static async Task<Dictionary<string, object>> DownloadUpdates(Dictionary<string, object> request)
    {
        var context = EnsureContext();
        // The owner window is set the same way as in Purchase, since this request may show Store
        // UI.
        long hwnd = ToLong(Get(request, "hwnd"));
        if (hwnd != 0)
        {
            ((IInitializeWithWindow)(object)context).Initialize(new IntPtr(hwnd));
        }

        // Only mandatory updates are downloaded and installed.
        var updates = await context.GetAppAndOptionalStorePackageUpdatesAsync();
        var mandatory = new List<StorePackageUpdate>();
        foreach (var u in updates) if (u.Mandatory) mandatory.Add(u);

        // When no mandatory update is pending, the reply is started:false and nothing is
        // requested.
        if (mandatory.Count == 0)
            return new Dictionary<string, object> { { "started", false } };

        // RequestDownloadAndInstallStorePackageUpdatesAsync returns an IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus>;
        // emit one event per progress report, clamped to 0-100.
        var operation = context.RequestDownloadAndInstallStorePackageUpdatesAsync(mandatory.AsReadOnly());
        // The handler may run on another thread while Main is blocked in Dispatch, so it writes
        // through Emit and its lock; its lines carry no id.
        operation.Progress = new AsyncOperationProgressHandler<StorePackageUpdateResult, StorePackageUpdateStatus>(
            (asyncInfo, progress) => {
                int pct = 0;
                // The Store reports a fraction from 0 to 1. It is turned into percent, rounded to the
                // nearest whole number and then clamped. For example, 0.996 becomes 100, and -0.03
                // becomes 0.
                try { pct = (int)Math.Round(progress.PackageDownloadProgress * 100); } catch { }
                if (pct < 0) pct = 0;
                if (pct > 100) pct = 100;
                Emit(new Dictionary<string, object> { { "event", "storeUpdateProgress" }, { "pct", pct } });
            }
        );

        // Every progress event is emitted before this command's final response.
        await operation.AsTask();

        return new Dictionary<string, object> { { "started", true } };
    }

    // Every command gets the same StoreContext, with its OfflineLicensesChanged handler.
    static StoreContext EnsureContext()
    {
        // Created on the first call; later calls return the same instance.
        if (_context == null)
        {
            _context = StoreContext.GetDefault();
            if (_context == null)
            {
                // Reaches the caller as a winrt error through Dispatch.
                throw new InvalidOperationException("StoreContext.GetDefault() returned null (not packaged?)");
            }
            // Subscribed once, when the context is created, so licensesChanged events start only
            // after some command has used the Store.
            _context.OfflineLicensesChanged += OnOfflineLicensesChanged;
        }
        return _context;
    }

    static void OnOfflineLicensesChanged(object sender, object args)
    {
        // Event lines have an event field and no id or ok, which tells them apart from responses.
        Emit(new Dictionary<string, object> { { "event", "licensesChanged" } });
    }
}
