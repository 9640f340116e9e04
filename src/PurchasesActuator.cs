/*
 * Holds public delegate slots for reporting purchase results: billing support, owned-product
 * flags, energy-pack grants, operation start and finish, product or balance changes, connection
 * and errors. Each slot is null until assigned.
 */
using UnityEngine;
using System;

public class PurchasesActuator {
	
	#region delegates
	
	public Action<bool> SetBillingSupported;
	public Action<bool> SetInfiniteEnergyPurchased;
	public Action<bool> SetAdsFreePurchased;
	public Action<bool> SetUnlocksPurchased;
	
	public Action ApplySmallEnergyPack;
	public Action ApplyMediumEnergyPack;
	public Action ApplyBigEnergyPack;
	
	public Action<string> OnPurchaseOperationStarted;
	public Action<string> OnPurchaseOperationFinished;
	public Action OnProductsChanged;
	public Action OnBalanceChanged;
	public Action OnConnected;
	public Action<IapError, string, int, int> SetError;
	
	#endregion
	
}
