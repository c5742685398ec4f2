using System;
using DmtxLib;

// Usage: dotnet run --project example -- COMMAND FILE [TYPE] [MODEL] [DPI]
// Writes the command as a code file, then reads it back.
try
{
    string type = args.Length > 2 ? args[2] : "DATAMATRIX";
    int model = args.Length > 3 ? int.Parse(args[3]) : FuncDmtx.TAURUS_MODEL;
    int dpi = args.Length > 4 ? int.Parse(args[4]) : 600;
    ClassDatamatrixParams command = new ClassDatamatrixParams(args[0]);
    FuncDmtx.CreateDatamatrixImage(type, dpi, command, model, args[1]);
    ClassDatamatrixImg read = FuncDmtx.ReadDatamatrix(args[1]);
    Console.WriteLine(read.TypeStr);
    Console.WriteLine(read.Code);
}
catch (Exception e)
{
    Console.Error.WriteLine(e.Message);
    return 1;
}
return 0;
