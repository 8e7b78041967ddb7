// Stand-in for the Aldeto Studio editor (AldetoStudio): prints what it was handed and exits 0.
Console.WriteLine("AldetoStudio stub");
Console.WriteLine("  arguments: " + (args.Length == 0 ? "(none)" : string.Join(" ", args)));
Console.WriteLine("  working directory: " + Environment.CurrentDirectory);
return 0;
