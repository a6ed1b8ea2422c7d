using System;
using System.Collections.Generic;
using RTL;

// Reads text from standard input. Arguments: [format] [direction] [width] [fontSize].
// Without a width each line is printed through RTLService.Convert; with one, the whole text
// is printed through RTLService.ConvertWordWrap.
var format = args.Length > 0 ? Enum.Parse<NumberFormat>(args[0]) : NumberFormat.Context;
var direction = args.Length > 1 ? Enum.Parse<ConvertDirection>(args[1]) : ConvertDirection.Forward;

var lines = new List<string>();
string line;

while ((line = Console.ReadLine()) != null)
{
    lines.Add(line);
}

if (args.Length > 2)
{
    var fontInfo = new UnityFontInfo { FontSize = args.Length > 3 ? int.Parse(args[3]) : 0 };
    Console.WriteLine(RTLService.ConvertWordWrap(string.Join("\n", lines), float.Parse(args[2]), fontInfo, format, direction));
}
else
{
    foreach (var text in lines)
    {
        Console.WriteLine(RTLService.Convert(text, format, direction));
    }
}
