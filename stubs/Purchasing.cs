// Stand-in for the billing service (Unity IAP, UnityEngine.Purchasing; not rebuilt here): only the
// members the game calls, in the shape of Unity IAP. It answers unpaid: initialization succeeds, but
// no product has a price and every purchase fails. Only a test's own call
// (StandInStore.SetPriceForTest / AllowOnePurchaseForTest) gives a product a price or lets one
// purchase through; the game, host and data never call them.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    public enum ProductType
    {
        Consumable
    }

    public enum PurchaseProcessingResult
    {
        Complete
    }

    public enum PurchaseFailureReason
    {
        PaymentDeclined
    }

    public enum InitializationFailureReason
    {
        PurchasingUnavailable
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller, IExtensionProvider extensions);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
    }

    public interface IExtensionProvider
    {
    }

    public class StandardPurchasingModule
    {
        private static readonly StandardPurchasingModule instance = new StandardPurchasingModule();

        public static StandardPurchasingModule Instance()
        {
            return instance;
        }
    }

    public class ConfigurationBuilder
    {
        internal readonly List<string> productIds = new List<string>();

        public static ConfigurationBuilder Instance(StandardPurchasingModule module)
        {
            return new ConfigurationBuilder();
        }

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            productIds.Add(id);
            return this;
        }
    }

    public class ProductDefinition
    {
        public string id;
    }

    public class ProductMetadata
    {
        public string localizedPriceString;
    }

    public class Product
    {
        public ProductDefinition definition;
        public string transactionID;

        // The price a test gave this product, else empty (the stand-in has no store prices).
        public ProductMetadata metadata
        {
            get { return new ProductMetadata { localizedPriceString = StandInStore.PriceOf(definition.id) }; }
        }
    }

    public class ProductCollection
    {
        internal readonly List<Product> all = new List<Product>();

        public Product WithID(string id)
        {
            return all.Find(product => product.definition.id == id);
        }
    }

    public class PurchaseEventArgs
    {
        public Product purchasedProduct;
    }

    public static class UnityPurchasing
    {
        // Initialization succeeds at once with the builder's products.
        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            StandInStore store = new StandInStore(listener);
            for (int i = 0; i < builder.productIds.Count; i++)
            {
                store.products.all.Add(new Product { definition = new ProductDefinition { id = builder.productIds[i] } });
            }

            // No store extensions in the stand-in.
            listener.OnInitialized(store, null);
        }
    }

    /// <summary>
    /// The stand-in store: every purchase fails unless a test allowed one for that product.
    /// </summary>
    public class StandInStore : IStoreController
    {
        private static readonly Dictionary<string, string> testPrices = new Dictionary<string, string>();
        private static readonly Dictionary<string, int> testPurchases = new Dictionary<string, int>();
        private static int transactionCount = 0;

        private readonly IStoreListener listener;
        private readonly ProductCollection productCollection = new ProductCollection();

        public StandInStore(IStoreListener listener)
        {
            this.listener = listener;
        }

        public ProductCollection products
        {
            get { return productCollection; }
        }

        /// <summary>Test hook: gives the product a localized price string.</summary>
        public static void SetPriceForTest(string productId, string price)
        {
            testPrices[productId] = price;
        }

        /// <summary>Test hook: lets the next purchase of the product go through.</summary>
        public static void AllowOnePurchaseForTest(string productId)
        {
            testPurchases.TryGetValue(productId, out int count);
            testPurchases[productId] = count + 1;
        }

        internal static string PriceOf(string productId)
        {
            return testPrices.TryGetValue(productId, out string price) ? price : string.Empty;
        }

        public void InitiatePurchase(string productId)
        {
            Product product = products.WithID(productId);

            if (product != null && testPurchases.TryGetValue(productId, out int count) && count > 0)
            {
                testPurchases[productId] = count - 1;
                transactionCount++;
                product.transactionID = "standin-" + transactionCount;
                listener.ProcessPurchase(new PurchaseEventArgs { purchasedProduct = product });
                return;
            }

            listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
        }
    }
}
