// Stand-in for the DeskZones app (another program): notes in started.txt beside itself that it was started, then exits.
using System;
using System.IO;

File.AppendAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "started.txt"), "started " + string.Join(" ", args) + Environment.NewLine);
