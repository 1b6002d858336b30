using System.Collections.Generic;

/// <summary>
/// Saved game data for the Soundtrack Manager.  Does NOT extend the IGlimmerData interface because we do not want to show
/// these fields in the Glimmer editor.
/// </summary>
public class SoundtrackManagerSaveData
{
    /// <summary>
    /// IDs of the one-time sound track entries that have already been played by the manager.  This allows us to avoid re-triggering
    /// a one-time event that has already happened.
    /// </summary>
    private string[] m_playedOneTimeEntryIds;

    /// <summary>
    /// Copies the set into an array in the set's enumeration order; duplicates cannot occur because
    /// the source is a set.
    /// </summary>
    private SoundtrackManagerSaveData(HashSet<string> playedOneTimeEntryIds)
    {
        m_playedOneTimeEntryIds = new string[playedOneTimeEntryIds.Count];
        playedOneTimeEntryIds.CopyTo(m_playedOneTimeEntryIds);
    }

    public string[] getPlayedOneTimeEntryIds()
    {
        return m_playedOneTimeEntryIds;
    }
}
