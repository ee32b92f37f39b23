using System;
using System.Collections.Generic;
using System.Text;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace MidgardPlus.Content
{
    internal static partial class BossHugin
    {
        /// <summary>
        /// Has Hugin bring a text of the mod's own under the tutorial name <paramref name="key"/>:
        /// the text is put among the raven's texts (replacing an older one of that name) and shown
        /// once per character. True when the raven brought it now.
        /// </summary>
        public static bool Show(Player player, string key, string body, object label, object topic)
        {
            if (player == null || Tutorial.instance == null || string.IsNullOrEmpty(key) || player.HaveSeenTutorial(key)) return false;
            List<Tutorial.TutorialText> texts = Tutorial.instance.m_texts;
            texts.RemoveAll(t => t.m_name == key);
            texts.Add(new Tutorial.TutorialText { m_name = key, m_text = body ?? "", m_label = label as string ?? "", m_topic = topic as string ?? "" });
            player.ShowTutorial(key);
            return player.HaveSeenTutorial(key);
        }
    }
}
