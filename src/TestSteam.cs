using UnityEngine;
using Steamworks;

public class TestSteam : MonoBehaviour {
    protected Callback<GameOverlayActivated_t> m_GameOverlayActivated;
    // Start is called before the first frame update
    void Start() {
        // SteamManager.Initialized guards the Steamworks calls below, so a failed Steam startup
        // just skips the log.
        if (SteamManager.Initialized) {
            string name = SteamFriends.GetPersonaName();
            Debug.Log("Steam user logged in as \"" + name + "\"");
        }
    }
}
