using System;
using Jotunn.Managers;
using UnityEngine;

namespace CydaDor
{
    public static class InputHold
    {
        private static readonly System.Collections.Generic.HashSet<string> held =
            new System.Collections.Generic.HashSet<string>();

        /// <summary>Hold or release the game's click block under a named purpose. The game stops
        /// processing mouse clicks on the world while anything says to — releasing a hold because
        /// its window closed would unblock clicks another window still needs, so each names itself.</summary>
        public static void Set(string who, bool on)
        {
            // The game is called only when this purpose's hold actually changes, so repeating a
            // Set with the same state makes no call. If the call fails, it is logged and the hold
            // stays recorded.
            if (on ? held.Add(who) : held.Remove(who))
            {
                try { GUIManager.BlockInput(on); }
                catch (Exception e) { Plugin.Log.LogWarning("Input block: " + e.Message); }
            }
        }

        public static bool Holds(string who) => held.Contains(who);
    }
}
