namespace Dratarel.SNav;

/// <summary>How the arrival sheet stands: docked over part of the room, or over all of it.</summary>
public enum SNavSheetMode { Sheet, Full }

/// <summary>The arrival sheet's two steps, folded to its handle and unfolded.</summary>
public sealed class SNavSheetLayout
{
    /// <summary>The mode the last room gave.</summary>
    public SNavSheetMode Mode { get; private set; }

    /// <summary>Whether the sheet shows only its handle.</summary>
    public bool Folded { get; private set; }

    /// <summary>Only a docked sheet folds.</summary>
    public bool Foldable => Mode == SNavSheetMode.Sheet;

    /// <summary>Sets the mode for the room and returns the sheet's height.</summary>
    public double HeightFor(double room, double handle)
    {
        var (folded, unfolded) = Heights(room, handle);
        return Folded ? folded : unfolded;
    }

    /// <summary>Folds or unfolds; false for an unfolded sheet that does not fold.</summary>
    public bool ToggleFold()
    {
        if (!Folded && !Foldable) return false;
        Folded = !Folded;
        return true;
    }

    /// <summary>Unfolds the sheet.</summary>
    public void Unfold() => Folded = false;

    /// <summary>
    /// Takes a step once the pointer has moved half the way between the two heights: down folds a
    /// foldable sheet, up unfolds. false leaves the delta to the caller to carry on.
    /// </summary>
    public bool Drag(double delta, double room, double handle)
    {
        var (folded, unfolded) = Heights(room, handle);
        var half = (unfolded - folded) / 2;
        if (Folded ? -delta < half : !Foldable || delta < half) return false;
        Folded = !Folded;
        return true;
    }

    (double Folded, double Unfolded) Heights(double room, double handle)
    {
        Mode = room * 0.45 < 160 ? SNavSheetMode.Full : SNavSheetMode.Sheet;
        return (Math.Min(handle, room), Mode == SNavSheetMode.Full ? room : Math.Max(handle, room * 0.45));
    }
}
