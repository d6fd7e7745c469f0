namespace NorriTo.Monitoring;

/// <summary>
/// Attention поточного епізоду — лише зростає. Чистий трекер без побічних ефектів.
/// </summary>
public sealed class AttentionTracker
{
    /// <summary>Поточний attention — <c>N0</c> до першого <see cref="Raise"/>.</summary>
    public AttentionLevel Current { get; private set; }

    /// <summary>
    /// Підіймає attention до <paramref name="level"/> — лише якщо той строго вищий за поточний.
    /// Повертає нове значення, якщо підвищення відбулося; інакше null.
    /// </summary>
    public AttentionLevel? Raise(AttentionLevel level)
    {
        // Equal or lower levels return null so callers can alert only on an actual rise.
        if (level <= Current)
        {
            return null;
        }
        Current = level;
        return level;
    }
}
