using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Lanbevik.LethalBotsWheel;
using LethalBotsWheel.Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using Xunit;

// Plugin.Instance, the devices, time and the Harmony patches are static: one test at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LethalBotsWheel.Tests
{
    /// <summary>A fresh world with three bots (Alice 5.7 m, Bob 28 m, Carol 78 m away) and the
    /// plug-in loaded as the loader does, its config in a new temporary folder.</summary>
    public abstract class WheelTest : IDisposable
    {
        protected readonly string Dir = Path.Combine(Path.GetTempPath(), "lbw-" + Guid.NewGuid().ToString("N"));
        protected readonly StringWriter Out = new StringWriter();
        readonly TextWriter _stdout = Console.Out;
        protected World W;
        protected Plugin P;

        protected WheelTest()
        {
            Console.SetOut(Out);
            W = World.Create();
        }

        /// <summary>Loads the plug-in (after any config file the test wrote) and runs one frame.</summary>
        protected Plugin Load()
        {
            P = W.Load(Dir);
            W.Frames(1);
            return P;
        }

        public void Dispose()
        {
            Console.SetOut(_stdout);
            Engine.Reset();
            try { Directory.Delete(Dir, true); } catch (IOException) { }
        }

        protected string ConfigText() { return File.ReadAllText(Path.Combine(Dir, Plugin.GUID + ".cfg")); }

        protected void Press(Key k) { W.Keyboard[k].Press(); W.Frames(1); }
        protected void Release(Key k) { W.Keyboard[k].Release(); W.Frames(1); }
        protected void Tap(Key k) { Press(k); Release(k); }
        protected void Click(ButtonControl b) { b.Press(); W.Frames(1); b.Release(); W.Frames(1); }
        protected void Move(float dx, float dy) { W.Mouse.delta.Add(new Vector2(dx, dy)); W.Frames(1); }

        /// <summary>Holds V (the default OpenKey), points the cursor up and to the right by the
        /// given delta, and releases: fires the slice under the cursor.</summary>
        protected void HoldAndFire(float dx, float dy)
        {
            Press(Key.V);
            Move(dx, dy);
            Release(Key.V);
        }

        /// <summary>The texts the last OnGUI pass drew.</summary>
        protected List<string> Labels() { return Engine.Drawn.Where(d => d.Text != null).Select(d => d.Text).ToList(); }
        protected List<string> Tips { get { return W.Hud.tips; } }
    }
}
