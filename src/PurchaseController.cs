using System.Linq;
using UnityEngine;
using UnityEngine.Purchasing;

/// <summary>
/// Billing singleton in the shape of Unity IAP. The products are the cash packs of the gold tab
/// (their storeIdInternal); a purchase the store confirms is granted by PackController.
/// </summary>
public class PurchaseController : UnitySingleton<PurchaseController>, IStoreListener {

    private static bool isCreated = false;
    private static IStoreController storeController;

    public override void Awake() {
        base.Awake();

        // Only the first instance lives on and starts the store.
        if(!isCreated) {
            DontDestroyOnLoad(gameObject);
            isCreated = true;

            InitializePurchasing();
        }
    }

    private void InitializePurchasing() {
        ConfigurationBuilder builder = ConfigurationBuilder.Instance(StandardPurchasingModule.Instance());

        PackData[] cashPacks = Resources.LoadAll<PackData>("Packs/Gold").Where(pack => pack.currencyType == GameUtils.ECurrencyType.Cash).ToArray();
        for(int i = 0; i < cashPacks.Length; i++) {
            builder.AddProduct(cashPacks[i].productData.storeIdInternal, ProductType.Consumable);
        }

        UnityPurchasing.Initialize(this, builder);
    }

    public bool IsInitialized() {
        return storeController != null;
    }

    /// <summary>
    /// The store's localized price text; empty while the store is not ready or has no price.
    /// </summary>
    public string GetProductPrice(string storeId) {
        if(!IsInitialized()) {
            return string.Empty;
        }

        return storeController.products.WithID(storeId).metadata.localizedPriceString;
    }

    /// <summary>
    /// Nothing is granted here: the store answers through ProcessPurchase or OnPurchaseFailed.
    /// </summary>
    public void BuyCashPack(string storeId) {
        if(!IsInitialized()) {
            Debug.Log("BuyCashPack: the store is not initialized.");
            return;
        }

        storeController.InitiatePurchase(storeId);
    }

    public void OnInitialized(IStoreController controller, IExtensionProvider extensions) {
        storeController = controller;
    }

    public void OnInitializeFailed(InitializationFailureReason error) {
        Debug.Log("Store initialization failed: " + error);
    }

    public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs args) {
        UnitySingleton<PackController>.Instance.RewardPackFromStore(args.purchasedProduct.definition.id, args);
        return PurchaseProcessingResult.Complete;
    }

    public void OnPurchaseFailed(Product product, PurchaseFailureReason failureReason) {
        Debug.Log("Purchase failed: " + product.definition.id + " " + failureReason);
    }
}
