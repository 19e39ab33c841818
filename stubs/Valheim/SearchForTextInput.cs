// Stand-in for the game's text box at work: Enter hands the typed text to whatever asked for it.
public partial class TextInput
{
    public void Enter(string text)
    {
        TextReceiver to = m_queue;
        m_queue = null;
        if (to != null) to.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
    }
}
