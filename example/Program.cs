// The example host: starts the game with the bike mod and plays commands from standard input, one a line,
// printing the state after each:
//   hold KEY[+KEY...] N   hold those keys (KeyCode names) for N frames
//   wait N                let N frames pass
//   use                   the player presses Use at the bike: its hover text, then the game's Interact
// The config file lies in BepInEx/config/ValheimBikeMod.cfg under the folder given as the first argument
// (the current folder by default).
using System;
using System.Globalization;
using UnityEngine;

namespace ValheimBikeMod.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            World world = World.Create(args.Length > 0 ? args[0] : ".");
            string line;
            while ((line = System.Console.ReadLine()) != null)
            {
                string[] p = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (p.Length == 0 || p[0].StartsWith("#")) continue;
                switch (p[0])
                {
                    case "hold":
                        World.Hold(int.Parse(p[2]), Array.ConvertAll(p[1].Split('+'), k => (KeyCode)Enum.Parse(typeof(KeyCode), k, true)));
                        break;
                    case "wait":
                        Host.Step(int.Parse(p[1]));
                        break;
                    case "use":
                        System.Console.WriteLine("hover: " + ((Hoverable)world.Mount).GetHoverText().Replace("\n", " | "));
                        System.Console.WriteLine("interact: " + ((Interactable)world.Mount).Interact(world.Player, false, false));
                        break;
                    default:
                        System.Console.WriteLine("unknown command: " + line);
                        continue;
                }
                System.Console.WriteLine(State(world));
            }
        }

        static string State(World w)
        {
            AudioSource pedal = w.Bike.GetComponent<BikeAudio>().Source;
            AudioSource radio = w.Bike.GetComponent<BikingRadio>().Source;
            return string.Format(CultureInfo.InvariantCulture,
                "frame {0} bike {1} heading {2:F1} speed {3:F2} pedal {4} air {5} wheelie {6:F1} attached {7} player {8} " +
                "pedalSound {9} radio {10} vol {11:F1} playing {12} hud {13}",
                Time.frameCount, w.Bike.transform.position, w.Bike.transform.eulerAngles.y, w.Controller.SignedSpeed,
                w.Controller.PedalMode, w.Controller.InAir, w.Controller.WheelieAngle, w.Player.IsAttached(),
                w.Player.transform.position, pedal.isPlaying ? pedal.clip.name : "-", radio.clip ? radio.clip.name : "-",
                radio.volume, radio.isPlaying, w.Player.LastMessage ?? "-");
        }
    }
}
