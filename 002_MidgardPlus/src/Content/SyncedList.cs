using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    public partial class SyncedList
    {
        public void Add(string account) {  }
        public int Count() {  return default; }
        public int GetList() {  return default; }
    }
}
