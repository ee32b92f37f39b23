// Stand-in for the game's SyncedList: a list of ids (admins, banned, permitted) that ZNet keeps.
using System;
using System.Collections.Generic;

public partial class SyncedList
{
    private readonly List<string> m_list = new List<string>();

    public int Count() => m_list.Count;
    public List<string> GetList() => new List<string>(m_list);
    public bool Contains(string id) => m_list.Contains(id);
    public void Add(string id) { if (!m_list.Contains(id)) m_list.Add(id); }
    public void Remove(string id) => m_list.Remove(id);
}
