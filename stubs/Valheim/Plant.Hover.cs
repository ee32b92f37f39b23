// Stand-in for the game's Plant: its hover text (the plant's name and its state).
using System;
using UnityEngine;

public partial class Plant
{
    public string GetHoverText()
    {
        string state = m_status == Status.Healthy ? "$piece_plant_healthy" : "$piece_plant_" + m_status.ToString().ToLowerInvariant();
        return m_name + " ( " + state + " )";
    }
}
