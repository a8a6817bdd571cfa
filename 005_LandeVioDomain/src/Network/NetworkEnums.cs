namespace LandeVio.Domain.Network;

/// <summary>Where stock stands inside a store.</summary>
public enum StockLocation { Warehouse, Floor }

/// <summary>A node is a warehouse or a point of sale.</summary>
public enum StoreNodeKind { Store, Warehouse }
