using WelbeTix;

var result = VmDetector.Check();
Console.WriteLine($"isVm={result.IsVirtualMachine} isRemote={result.IsRemoteDesktop} vmType={result.VmType}");
foreach (var indicator in result.Indicators)
{
    Console.WriteLine(indicator);
}
