namespace LethalBotsWheel.Example
{
    static class Program
    {
        static void Main(string[] args)
        {
            var w = World.Create(args);
            w.Load(System.IO.Path.Combine(System.IO.Directory.GetCurrentDirectory(), "BepInEx", "config"));
            w.Frames(1);
        }
    }
}
