// Stand-in for the Unity player, which can't be had here: it starts the game and runs its frames,
// 60 a second, until the game quits. Standard input is the keyboard: each line is one frame, its
// words the keys held (a Keyboard property less "Key", such as w, upArrow, enter or f11); a word
// of one letter or digit also types it. Standard output is the screen: the frame's label texts in
// the order they stand, top to bottom, then left to right, joined by " | ", whenever they change.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

var lines = new ConcurrentQueue<string>();
new Thread(() =>
{
    string line;
    while ((line = Console.ReadLine()) != null) lines.Enqueue(line);
}) { IsBackground = true }.Start();

PropertyInfo[] keys = typeof(Keyboard).GetProperties().Where(p => p.PropertyType == typeof(ButtonControl)).ToArray();
Engine.Start(typeof(Game).Assembly);
Stopwatch clock = Stopwatch.StartNew();
double last = 0;
string shown = null;
for (long frame = 1; ; frame++)
{
    // A frame with no line waiting holds no key.
    lines.TryDequeue(out string held);
    string[] words = (held ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries);
    foreach (PropertyInfo key in keys)
        ((ButtonControl)key.GetValue(Keyboard.current)).Set(words.Any(w => string.Equals(w + "Key", key.Name, StringComparison.OrdinalIgnoreCase)));
    foreach (string w in words)
        if (w.Length == 1 && char.IsLetterOrDigit(w[0])) Keyboard.current.Type(w[0]);

    double now = clock.Elapsed.TotalSeconds;
    bool running = Engine.Frame((float)(now - last));
    last = now;
    string text = string.Join(" | ", Enumerable.Range(0, GUI.labels.Count)
        .OrderBy(i => GUI.places[i].y).ThenBy(i => GUI.places[i].x).Select(i => GUI.labels[i]));
    if (text != shown) Console.WriteLine(shown = text);
    if (!running) break;
    Thread.Sleep((int)Math.Max(0, frame * 1000 / 60 - clock.ElapsedMilliseconds));
}
