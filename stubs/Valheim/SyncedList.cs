// Stand-in for the game's SyncedList: a list of ids (admins, banned, permitted) that ZNet keeps, read
// from its file (one id a line, "//" lines are comments) and written back on each change.
using System;
using System.Collections.Generic;
using System.IO;

public partial class SyncedList
{
    private readonly List<string> m_list = new List<string>();
    private readonly string m_path;
    private readonly string m_comment;

    public SyncedList() { }

    public SyncedList(string path, string comment)
    {
        m_path = path;
        m_comment = comment;
        try
        {
            if (File.Exists(path))
                foreach (string line in File.ReadAllLines(path))
                {
                    string id = line.Trim();
                    if (id.Length > 0 && !id.StartsWith("//") && !m_list.Contains(id)) m_list.Add(id);
                }
        }
        catch (IOException) { }
    }

    public int Count() => m_list.Count;
    public List<string> GetList() => new List<string>(m_list);
    public bool Contains(string id) => m_list.Contains(id);
    public void Add(string id) { if (!m_list.Contains(id)) { m_list.Add(id); Save(); } }
    public void Remove(string id) { if (m_list.Remove(id)) Save(); }

    private void Save()
    {
        if (m_path == null) return;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(m_path));
            List<string> lines = new List<string> { "// " + m_comment };
            lines.AddRange(m_list);
            File.WriteAllLines(m_path, lines);
        }
        catch (IOException) { }
    }
}
