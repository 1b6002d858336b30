/*
 * Localizes a UI Text label. On Start it treats the label's authored text as the table key,
 * replaces it with the translation and the language's font, and registers with TextTable so that
 * later language changes re-apply both.
 */
using UnityEngine;
using UnityEngine.UI;

public class TextTranslator: MonoBehaviour
{
    public Text m_text;
    string m_key;

    void Start()
    {
        if( null == m_text )
        {
            m_text = GetComponent<Text>();
        }
        if( null == m_text )
        {
            Debug.LogError("TextTranslator " + name + " has no Text component");
            Destroy( gameObject );
            return;
        }

        // The key is read only once, here, so later edits to m_text.text are overwritten on the
        // next language change.
        m_key = m_text.text;
        m_text.text = TextTable.Translate( m_key );
        m_text.font = TextTable.GetFont();

        TextTable.RegisterObj( this );
    }

    public void OnLanguageChanged()
    {
        // A destroyed label stays registered with the table; it is skipped.
        if( null == m_text )
        {
            return;
        }
        m_text.text = TextTable.Translate( m_key );
        m_text.font = TextTable.GetFont();
    }
}
