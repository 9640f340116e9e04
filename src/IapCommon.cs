/// <summary>
/// In-app purchase error codes and product types, each with a None value.
/// </summary>
public enum IapError
{
    None,
    InitializeError,
    GetProductsError,
    PurchaseItemError,
};

public enum GlobalProductType
{
    None,
    AdsFree,
    InfiniteEnergy,
    Unlocks,
};
