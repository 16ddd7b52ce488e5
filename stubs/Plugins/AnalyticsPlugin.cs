// A stand-in for the analytics service, which can't be had here: it writes each event to the log.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

public class AnalyticsPlugin
{
	public void SendEvent(string eventName, Dictionary<string, string> fields)
	{
		Debug.Log("Analytics event " + eventName + ": " + string.Join(", ", fields.Select(f => f.Key + "=" + f.Value)));
	}
}
