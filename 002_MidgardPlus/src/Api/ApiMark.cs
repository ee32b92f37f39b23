using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Api
{
    public partial class ApiMark : MonoBehaviour
    {
        public Player Caster;
        public object HitPlayers;
        public object Skill;
        public object Stagger;
        public int Status;
    }
}
