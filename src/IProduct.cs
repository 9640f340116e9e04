/*
 * Abstract product bound through EZData.Context. Subclasses supply the type, text, price, id and
 * purchased flag, while ConfirmPurchase and Purchase raise events carrying this product to any
 * subscriber.
 */
using UnityEngine;
using EZData;
using System;

public abstract class IProduct:EZData.Context{
	
	public event Action<IProduct> OnConfirmPurchase;
	public event Action<IProduct> OnPurchase;
	
	public abstract GlobalProductType Type{get;set;}
	public abstract string Title{get;set;}
	public abstract string Description{get;set;}
	public abstract string PriceString{get;set;}
	public abstract string Id{get;set;}
	public abstract bool Purchased{get;set;}
	
	/// <summary>
	/// Both methods do nothing when no handler is attached.
	/// </summary>
	public void ConfirmPurchase(){if (OnConfirmPurchase != null) OnConfirmPurchase(this);}
	
	public void Purchase(){if (OnPurchase != null) OnPurchase(this);}
	
}
