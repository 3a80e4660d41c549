// Stand-in for the Windows Store API: Windows.Services.Store, the Windows.Foundation async types and
// their await bridging, and Windows.ApplicationModel's package version. The real API exists only for
// packaged apps on Windows; this one lets the Store helper run under Mono. Its catalog is the JSON file
// named by STORE_STUB_CATALOG, and it answers unpaid: nothing is ever owned, bought or licensed.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Windows.ApplicationModel;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationProgressHandler<TResult, TProgress>(IAsyncOperationWithProgress<TResult, TProgress> asyncInfo, TProgress progressInfo);

    public interface IAsyncOperation<TResult>
    {
        // Start begins the work on the first call and returns the same task on later ones.
        Task<TResult> Start();
    }

    public interface IAsyncOperationWithProgress<TResult, TProgress>
    {
        AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }

        Task<TResult> Start();
    }

    // The work starts only when the operation is first awaited, so a Progress handler set before the
    // await sees every report.
    sealed class AsyncOperation<TResult, TProgress> : IAsyncOperation<TResult>, IAsyncOperationWithProgress<TResult, TProgress>
    {
        readonly Func<Action<TProgress>, TResult> _work;
        Task<TResult> _task;

        public AsyncOperation(Func<Action<TProgress>, TResult> work)
        {
            _work = work;
        }

        public AsyncOperationProgressHandler<TResult, TProgress> Progress { get; set; }

        public Task<TResult> Start()
        {
            lock (this)
            {
                return _task ?? (_task = Task.Run(() => _work(progress =>
                {
                    var handler = Progress;
                    if (handler != null) handler(this, progress);
                })));
            }
        }
    }
}

namespace System.Runtime.InteropServices.WindowsRuntime
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> operation)
        {
            return operation.Start().GetAwaiter();
        }

        public static Task<TResult> AsTask<TResult, TProgress>(this IAsyncOperationWithProgress<TResult, TProgress> operation)
        {
            return operation.Start();
        }
    }
}

namespace Windows.ApplicationModel
{
    public struct PackageVersion
    {
        public ushort Major;
        public ushort Minor;
        public ushort Build;
        public ushort Revision;
    }

    public sealed class PackageId
    {
        public PackageVersion Version { get; internal set; }
    }

    public sealed class Package
    {
        public PackageId Id { get; internal set; }
    }
}

namespace Windows.Services.Store
{
    public enum StorePurchaseStatus
    {
        Succeeded,
        AlreadyPurchased,
        NotPurchased,
        NetworkError,
        ServerError
    }

    public sealed class StorePrice
    {
        public string FormattedPrice { get; internal set; }
        public string CurrencyCode { get; internal set; }
    }

    public sealed class StoreProduct
    {
        public string StoreId { get; internal set; }
        public string InAppOfferToken { get; internal set; }
        public string Title { get; internal set; }
        public StorePrice Price { get; internal set; }
        public bool IsInUserCollection { get; internal set; }
    }

    public sealed class StoreProductQueryResult
    {
        public IReadOnlyDictionary<string, StoreProduct> Products { get; internal set; }
        public Exception ExtendedError { get; internal set; }
    }

    public sealed class StorePurchaseResult
    {
        public StorePurchaseStatus Status { get; internal set; }
        public Exception ExtendedError { get; internal set; }
    }

    public sealed class StoreLicense
    {
        public string InAppOfferToken { get; internal set; }
        public string SkuStoreId { get; internal set; }
        public bool IsActive { get; internal set; }
        public DateTimeOffset ExpirationDate { get; internal set; }
    }

    public sealed class StoreAppLicense
    {
        public IReadOnlyDictionary<string, StoreLicense> AddOnLicenses { get; internal set; }
        public bool IsActive { get; internal set; }
        public string SkuStoreId { get; internal set; }
        public bool IsTrial { get; internal set; }
    }

    public sealed class StorePackageUpdate
    {
        public Package Package { get; internal set; }
        public bool Mandatory { get; internal set; }
        // The catalog's version text identifies the update once it is installed.
        internal string CatalogVersion;
    }

    public struct StorePackageUpdateStatus
    {
        // The progress is given as a fraction, from 0 to 1.
        public double PackageDownloadProgress { get; internal set; }
    }

    public sealed class StorePackageUpdateResult
    {
    }

    // The catalog file's shape: { "products": [...], "updates": [...] }.
    sealed class CatalogFile
    {
        public List<CatalogProduct> products { get; set; }
        public List<CatalogUpdate> updates { get; set; }
    }

    sealed class CatalogProduct
    {
        public string storeId { get; set; }
        public string productKind { get; set; }
        public string inAppOfferToken { get; set; }
        public string title { get; set; }
        public string formattedPrice { get; set; }
        public string currencyCode { get; set; }
    }

    sealed class CatalogUpdate
    {
        public string version { get; set; }
        public bool mandatory { get; set; }
    }

    public sealed class StoreContext
    {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        // Updates installed in this process are no longer pending.
        readonly HashSet<string> _installed = new HashSet<string>();

        // The licences never change, so this event is never raised.
        public event TypedEventHandler<StoreContext, object> OfflineLicensesChanged;

        public static StoreContext GetDefault()
        {
            return new StoreContext();
        }

        // The catalog is read anew on each call. Without STORE_STUB_CATALOG the store is empty.
        static CatalogFile LoadCatalog()
        {
            var path = Environment.GetEnvironmentVariable("STORE_STUB_CATALOG");
            var catalog = string.IsNullOrEmpty(path) ? null : Json.Deserialize<CatalogFile>(File.ReadAllText(path));
            catalog = catalog ?? new CatalogFile();
            catalog.products = catalog.products ?? new List<CatalogProduct>();
            catalog.updates = catalog.updates ?? new List<CatalogUpdate>();
            return catalog;
        }

        static IAsyncOperation<T> Run<T>(Func<T> work)
        {
            return new AsyncOperation<T, object>(report => work());
        }

        public IAsyncOperation<StoreProductQueryResult> GetAssociatedStoreProductsAsync(IEnumerable<string> productKinds)
        {
            var kinds = new HashSet<string>(productKinds);
            return Run(() =>
            {
                var products = new Dictionary<string, StoreProduct>();
                CatalogFile catalog;
                try
                {
                    catalog = LoadCatalog();
                }
                catch (Exception error)
                {
                    // A catalog that can't be read is reported the way the Store reports its failures.
                    return new StoreProductQueryResult { Products = products, ExtendedError = error };
                }
                foreach (var product in catalog.products)
                {
                    if (!kinds.Contains(product.productKind)) continue;
                    products[product.storeId] = new StoreProduct
                    {
                        StoreId = product.storeId,
                        InAppOfferToken = product.inAppOfferToken,
                        Title = product.title,
                        Price = new StorePrice { FormattedPrice = product.formattedPrice, CurrencyCode = product.currencyCode }
                    };
                }
                return new StoreProductQueryResult { Products = products };
            });
        }

        // Nothing can be bought here: every purchase ends unpaid.
        public IAsyncOperation<StorePurchaseResult> RequestPurchaseAsync(string storeId)
        {
            return Run(() => new StorePurchaseResult { Status = StorePurchaseStatus.NotPurchased });
        }

        public IAsyncOperation<StoreAppLicense> GetAppLicenseAsync()
        {
            return Run(() => new StoreAppLicense { AddOnLicenses = new Dictionary<string, StoreLicense>() });
        }

        // The key is an unsigned token whose claims are the ticket and user id it was made from.
        public IAsyncOperation<string> GetCustomerCollectionsIdAsync(string serviceTicket, string publisherUserId)
        {
            return Run(() =>
            {
                var claims = Json.Serialize(new Dictionary<string, object>
                {
                    { "serviceTicket", serviceTicket },
                    { "publisherUserId", publisherUserId }
                });
                return Base64Url("{\"alg\":\"none\"}") + "." + Base64Url(claims) + ".";
            });
        }

        static string Base64Url(string text)
        {
            return Convert.ToBase64String(Encoding.UTF8.GetBytes(text)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        public IAsyncOperation<IReadOnlyList<StorePackageUpdate>> GetAppAndOptionalStorePackageUpdatesAsync()
        {
            return Run<IReadOnlyList<StorePackageUpdate>>(() =>
            {
                var updates = new List<StorePackageUpdate>();
                foreach (var update in LoadCatalog().updates)
                {
                    if (_installed.Contains(update.version)) continue;
                    // Missing parts of a version such as "1.2" count as 0.
                    var parts = (update.version + ".0.0.0").Split('.');
                    var version = new PackageVersion
                    {
                        Major = ushort.Parse(parts[0]),
                        Minor = ushort.Parse(parts[1]),
                        Build = ushort.Parse(parts[2]),
                        Revision = ushort.Parse(parts[3])
                    };
                    updates.Add(new StorePackageUpdate
                    {
                        Package = new Package { Id = new PackageId { Version = version } },
                        Mandatory = update.mandatory,
                        CatalogVersion = update.version
                    });
                }
                return updates;
            });
        }

        // Each package reports the share of the whole download done once it is installed.
        public IAsyncOperationWithProgress<StorePackageUpdateResult, StorePackageUpdateStatus> RequestDownloadAndInstallStorePackageUpdatesAsync(IEnumerable<StorePackageUpdate> storePackageUpdates)
        {
            var updates = new List<StorePackageUpdate>(storePackageUpdates);
            return new AsyncOperation<StorePackageUpdateResult, StorePackageUpdateStatus>(report =>
            {
                for (int i = 0; i < updates.Count; i++)
                {
                    _installed.Add(updates[i].CatalogVersion);
                    report(new StorePackageUpdateStatus { PackageDownloadProgress = (double)(i + 1) / updates.Count });
                }
                return new StorePackageUpdateResult();
            });
        }
    }
}
