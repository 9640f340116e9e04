// The start: builds the scene on the engine stand-in, runs 60 frames a simulated second and reads the
// player's actions from standard input, one a line (see README). EOF ends the program.
using System;
using System.Collections;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using UnityEngine;

public static class Program
{
    /// <summary>
    /// Every call to EngineHost.Frame advances by this step, so "wait" turns seconds into frames at
    /// 60 per second.
    /// </summary>
    const float FrameTime = 1f / 60f;
    /// <summary>
    /// Main sets this once before any command is read, and Run starts every dotted path from its
    /// Core.ViewModel.
    /// </summary>
    static Scene _scene;

    public static int Main(string[] args)
    {
        var o = new SceneOptions();
        // Options come in flag-value pairs. A flag left without a value gets v null, so the switch
        // falls to the usage message and exit code 2, as any unknown flag does.
        for (var i = 0; i < args.Length; i += 2)
        {
            var v = i + 1 < args.Length ? args[i + 1] : null;
            switch (v == null ? null : args[i])
            {
                case "--data": o.DataPath = v; break;
                case "--songs": o.SongsPath = v; break;
                case "--library": o.LibraryPath = v; break;
                case "--store": o.Store = v; break;
                case "--ads": o.Ads = v; break;
                case "--platform": o.Platform = (RuntimePlatform)Enum.Parse(typeof(RuntimePlatform), v, true); break;
                // "--screen 1024x768" splits on 'x' into Width 1024 and Height 768; a value with
                // no 'x' throws at wh[1].
                case "--screen": var wh = v.Split('x'); o.Width = int.Parse(wh[0]); o.Height = int.Parse(wh[1]); break;
                default:
                    Console.Error.WriteLine("Usage: Host [--data DIR] [--songs DIR] [--library DIR] [--store NAME] [--ads NAME] [--platform NAME] [--screen WxH]");
                    return 2;
            }
        }
        _scene = Scene.Build(o);
        // One frame runs before the first command, so input acts on a scene that has already had a
        // frame.
        EngineHost.Frame(FrameTime);
        string line;
        while ((line = Console.ReadLine()) != null)
        {
            // Strips a "#" comment only where it opens the line or follows whitespace, so "wait 1
            // # settle" becomes "wait 1" while "a#b" keeps its "#".
            line = Regex.Replace(line, @"(^|\s)#.*$", string.Empty).Trim();
            if (line.Length == 0)
                continue;
            // Echoing piped commands puts each one before its output, so a transcript shows which
            // command printed what.
            if (Console.IsInputRedirected)
                Console.WriteLine("> " + line);
            // A failing command is reported and the loop goes on with the next line instead of
            // ending the program.
            try { Run(line); }
            catch (Exception e)
            {
                // Reflection wraps the invoked member's exception in TargetInvocationException;
                // unwrapping prints the real type and message.
                if (e is TargetInvocationException && e.InnerException != null)
                    e = e.InnerException;
                Console.WriteLine("Error: " + e.GetType().Name + ": " + e.Message);
            }
        }
        return 0;
    }

    static void Run(string line)
    {
        // A double-quoted run is one word without its quotes: Title = "My Song" gives Title, = and
        // My Song.
        var words = Regex.Matches(line, "\"([^\"]*)\"|(\\S+)").Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToArray();
        // Invariant culture keeps "0.5" meaning one half on every locale.
        float F(int i) => float.Parse(words[i], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "wait":
                // "wait 0.5" rounds 0.5 × 60 to 30 frames.
                for (var n = (int)Math.Round(F(1) * 60f); n > 0; n--)
                    EngineHost.Frame(FrameTime);
                return;
            case "key":
                // Any third word other than "down", such as "up", releases the key.
                EngineHost.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), words[1], true), words[2] == "down");
                return;
            case "mouse":
                EngineHost.SetMousePosition(new Vector3(F(1), F(2), 0f));
                return;
            case "touch":
                // "touch" alone clears all touches; "touch X" holds one stationary touch at x = X,
                // halfway up the screen.
                if (words.Length < 2)
                    EngineHost.SetTouches();
                else
                    EngineHost.SetTouches(new Touch { position = new Vector2(F(1), Screen.height / 2f), phase = TouchPhase.Stationary });
                return;
            case "tilt":
                EngineHost.SetAcceleration(new Vector3(F(1), F(2), F(3)));
                return;
            case "pause":
            case "resume":
                EngineHost.ApplicationPause(words[0] == "pause");
                return;
        }
        // A path on the view model: a method is called, a property printed, "= value" sets it.
        var path = words[0].Split('.');
        // Member resolves every segment but the last, so numeric segments index into collections,
        // as in "Songs.0.Title".
        object target = _scene.Core.ViewModel;
        for (var i = 0; i < path.Length - 1; i++)
            target = Member(target, path[i]);
        var name = path[path.Length - 1];
        var type = target.GetType();
        // Assignment needs exactly three words. A property wins over a field of the same name, and
        // the text is converted to its type.
        if (words.Length == 3 && words[1] == "=")
        {
            var p = type.GetProperty(name);
            var f = type.GetField(name);
            var t = p != null ? p.PropertyType : f != null ? f.FieldType : throw new MissingMemberException(type.Name, name);
            if (p != null) p.SetValue(target, Convert(words[2], t)); else f.SetValue(target, Convert(words[2], t));
            return;
        }
        var args = words.Skip(1).ToArray();
        // The first public method with this name and argument count is taken, so overloads with
        // equal counts are not told apart.
        var method = type.GetMethods().FirstOrDefault(m => m.Name == name && m.GetParameters().Length == args.Length);
        if (method != null)
        {
            var result = method.Invoke(target, method.GetParameters().Select((p, i) => Convert(args[i], p.ParameterType)).ToArray());
            if (method.ReturnType != typeof(void))
                Console.WriteLine(words[0] + " = " + Describe(result));
            return;
        }
        // With no matching method the last segment is read as a member and printed, and any
        // further words are ignored.
        Console.WriteLine(words[0] + " = " + Describe(Member(target, name)));
    }

    // A property or field by name, or an item of a collection by index.
    static object Member(object target, string name)
    {
        // A numeric name uses a GetItem(int) method when the type has one and otherwise casts to
        // IList, which throws for a type that is neither. Other names try a property, then a
        // field.
        var type = target.GetType();
        if (int.TryParse(name, out var index))
        {
            var getItem = type.GetMethod("GetItem", new[] { typeof(int) });
            return getItem != null ? getItem.Invoke(target, new object[] { index }) : ((IList)target)[index];
        }
        var p = type.GetProperty(name);
        if (p != null)
            return p.GetValue(target);
        var f = type.GetField(name);
        if (f != null)
            return f.GetValue(target);
        throw new MissingMemberException(type.Name, name);
    }

    /// <summary>
    /// Enums parse case-insensitively by name, strings pass through, and the rest go through
    /// ChangeType with invariant culture, so "true" becomes a bool and "3" an int.
    /// </summary>
    static object Convert(string value, Type type)
    {
        if (type.IsEnum)
            return Enum.Parse(type, value, true);
        if (type == typeof(string))
            return value;
        return System.Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    static bool Simple(Type t) => t.IsPrimitive || t.IsEnum || t == typeof(string) || t == typeof(decimal);

    // Simple values as they are; a collection item by item; an object by its simple properties.
    static string Describe(object value, int depth = 0)
    {
        if (value == null)
            return "null";
        var type = value.GetType();
        // Any struct prints through its own string form, so a Vector3 is shown as one value.
        if (Simple(type) || type.IsValueType)
            return System.Convert.ToString(value, CultureInfo.InvariantCulture);
        // Strings were handled above, so they are never split into characters here. A
        // non-collection with an Items property lists those items.
        var items = value as IEnumerable ?? type.GetProperty("Items")?.GetValue(value) as IEnumerable;
        var selected = type.GetProperty("SelectedIndex")?.GetValue(value);
        // A SelectedIndex property prefixes the list, as in "selected 2 [...]". Items keep the
        // caller's depth, so top-level list entries still show their nested contexts.
        if (items != null)
            return (selected != null ? "selected " + selected + " " : "") + "[" + string.Concat(items.Cast<object>().Select((item, i) => "\n  " + i + ": " + Describe(item, depth))) + "\n]";
        // Nested view models (EZData contexts) are shown one level deep.
        var props = type.GetProperties().Where(p => p.GetIndexParameters().Length == 0 &&
            (Simple(p.PropertyType) || depth == 0 && typeof(EZData.Context).IsAssignableFrom(p.PropertyType)));
        // Indexers are skipped. Context-typed properties appear only at depth 0 and recurse at
        // depth 1, where only simple properties remain, which ends the nesting.
        return "{ " + string.Join(", ", props.Select(p => p.Name + "=" + Describe(p.GetValue(value), depth + 1))) + " }";
    }
}
