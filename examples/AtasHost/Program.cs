// Example host: does the ATAS platform's part for the indicator, through the stand-in in stubs/ATAS.
// It initialises Landedex.Capture, hands it one execution a line from standard input (JSON with
// MyTrade's properties; a missing time is stamped now, as the platform stamps an execution),
// prints the connection status on an empty line, and disposes the indicator at the end of input.
using System.Text.Json;
using System.Text.Json.Serialization;
using ATAS.DataFeedsCore;

var json = new JsonSerializerOptions(JsonSerializerDefaults.Web) { Converters = { new JsonStringEnumConverter() } };
var capture = new Landedex.Capture();
capture.Initialize();
Console.WriteLine(capture.ConnectionStatus);
while (Console.ReadLine() is { } line)
{
    if (line.Trim().Length == 0)
    {
        Console.WriteLine(capture.ConnectionStatus);
        continue;
    }
    try
    {
        var trade = JsonSerializer.Deserialize<MyTrade>(line, json)!;
        if (trade.Time == default) trade.Time = DateTime.UtcNow;
        capture.NewMyTrade(trade);
    }
    catch (JsonException e) { Console.WriteLine("Not an execution: " + e.Message); }
}
capture.Dispose();
