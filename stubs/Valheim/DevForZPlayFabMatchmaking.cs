// Stand-in for the game's crossplay lobby on a server: the lobby opens without a join code; the sign-in service (a plain
// stand-in) hands one out a moment after it is asked (RegenerateLobbyJoinCode); the game checks the lobby's code when the
// lobby opens and whenever a new code is in.
using UnityEngine;

public partial class ZPlayFabMatchmaking : MonoBehaviour
{
    private const float ServiceDelay = 2f;    // how long the sign-in service takes to hand out a code
    private int m_asked;                      // code requests the service has taken in
    private float m_codeAt = -1f, m_checkAt = -1f;
    private string m_lobbyCode;               // the code the service holds for the lobby, null until handed out

    private void Awake()
    {
        m_checkAt = Time.time + 1f;
        Debug.Log("Crossplay lobby opened; checking its join code.");
    }

    private void Update()
    {
        if (m_asked < m_joinCodeRequests) { m_asked = m_joinCodeRequests; m_lobbyCode = null; m_codeAt = Time.time + ServiceDelay; }
        if (m_codeAt >= 0f && Time.time >= m_codeAt) { m_codeAt = -1f; m_lobbyCode = Random.Range(100000, 1000000).ToString(); m_checkAt = Time.time; }
        if (m_checkAt < 0f || Time.time < m_checkAt) return;
        m_checkAt = -1f;
        OnCheckJoinCodeSuccess(new JoinCodeResult { JoinCode = m_lobbyCode });
        if (m_joinCode != null) Debug.Log("Session has join code " + m_joinCode + ".");
    }
}
