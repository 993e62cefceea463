namespace IRCUtils;

using System.Collections.Generic;

/// <summary>
/// The lines sent from an input box, walked with Previous and Next. Both return null at their
/// end of the history, where the position stays.
/// </summary>
public class LineHistory
{
    private readonly List<string> m_lines = new List<string>();
    // m_lines.Count stands for the line being typed, after the newest entry.
    private int m_pos;

    public string? Previous()
    {
        if(m_pos == 0)
        {
            return null;
        }
        return m_lines[--m_pos];
    }

    public string? Next()
    {
        if(m_pos + 1 >= m_lines.Count)
        {
            return null;
        }
        return m_lines[++m_pos];
    }

    /// <summary>
    /// Adds a sent line and moves back behind the newest entry.
    /// </summary>
    public void Add(string line)
    {
        m_lines.Add(line);
        m_pos = m_lines.Count;
    }
}
