/*
 * Store contract: initialized with an actuator, it lists products, buys by id and restores
 * purchases.
 */
using System.Collections.Generic;

public interface IPurchasesEngine
{
    IEnumerable<IProduct> Products { get; }

    void Init(PurchasesActuator actuator);
    void OnMarketplaceEntered();
    void RestorePurchases();

    void Purchase(string id);
}
