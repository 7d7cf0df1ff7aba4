namespace BasedItemSaving.Saving;

/// <summary>Identifies what a saved item was attached to.</summary>
internal enum ItemParentKind
{
    /// <summary>Directly on the ship.</summary>
    Ship,
    /// <summary>On a piece of furniture.</summary>
    Furniture,
    /// <summary>On a belt bag.</summary>
    BeltBag,
    /// <summary>On the cruiser.</summary>
    Cruiser,
}
