// Stands in for the Flurry analytics agent plug-in: every session start and event is written to the console.
using System;
using System.Collections.Generic;
using System.Linq;

public class FlurryAgent
{
    private static readonly FlurryAgent _instance = new FlurryAgent();

    public static FlurryAgent Instance
    {
        get { return _instance; }
    }

    public void onStartSession(string apiKey)
    {
        Console.WriteLine("[Flurry] session started: " + apiKey);
    }

    public void logEvent(string eventName)
    {
        Console.WriteLine("[Flurry] event: " + eventName);
    }

    public void logEvent(string eventName, Dictionary<string, string> parameters)
    {
        Console.WriteLine("[Flurry] event: " + eventName + " {" +
            string.Join(", ", parameters.Select(p => p.Key + "=" + p.Value)) + "}");
    }
}
