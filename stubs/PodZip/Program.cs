// Stand-in for the external PodZip tool, which cannot be had here.
// PodZip.exe SOURCE.pod TARGET.pod writes TARGET without the entries that the PodZipFiles.txt
// beside this exe lists, printing "Excluding PATH (N bytes)" for each. Refuses the stock pods.
using CPod.Formats.Pod;
using CPod.Formats.PodZip;

if (args.Length != 2)
{
    Console.WriteLine("Unable to start. Usage: PodZip.exe SOURCE.pod TARGET.pod");
    return 1;
}
if (StockFileIndex.IsProtectedPod(args[0]))
{
    Console.WriteLine($"Unable to process {Path.GetFileName(args[0])}: it is a stock pod.");
    return 2;
}
try
{
    StockFileIndex index = StockFileIndex.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PodZipFiles.txt"));
    using PodArchive pod = PodArchive.Open(args[0], null, PodOpenMode.Reference);
    Console.WriteLine($"Building {args[1]} from {args[0]}");
    foreach (PodEntry e in pod.Entries.Where(e => index.IsStock(e.Path)))
        Console.WriteLine($"Excluding {e.Path} ({e.Size} bytes)");
    int excluded = PodZipService.Reduce(pod, index);
    pod.Save(args[1]);
    Console.WriteLine($"Done. {excluded} files excluded.");
    return 0;
}
catch (Exception ex)
{
    Console.WriteLine("Unable to finish: " + ex.Message);
    return 1;
}
