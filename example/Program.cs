using DataIO.Viper.DriverInterface.Driver;
using Example;

// dotnet run --project example -- DRIVER JOB... --image FILE [--region N=FILE] [--set Name=Value] [--out FILE]
if (args.Length < 2)
{
    Console.WriteLine("usage: DRIVER JOB... --image FILE [--region N=FILE] [--set Name=Value] [--out FILE]");
    return 2;
}
var jobs = new List<string>();
var images = new Dictionary<int, byte[]>();
var settings = new List<string>();
string output = null;
for (int i = 1; i < args.Length; i++)
{
    switch (args[i])
    {
        case "--image": images[0] = File.ReadAllBytes(args[++i]); break;
        case "--region":
            string[] region = args[++i].Split('=', 2);
            images[int.Parse(region[0])] = File.ReadAllBytes(region[1]);
            break;
        case "--set": settings.Add(args[++i]); break;
        case "--out": output = args[++i]; break;
        default: jobs.Add(args[i]); break;
    }
}

var identity = (IDriverV2)Host.CreateDriver(args[0], settings);
dynamic driver = identity;
Console.WriteLine("DRIVER {0}: {1}", args[0], identity.Name);
Console.WriteLine("  part: {0}, manufacturer: {1}, driver id: 0x{2:X}", identity.DeviceMenuName, driver.Manufacturer, identity.DriverId);
Console.WriteLine("  foot notes: {0}", identity.FootNotes);
Console.WriteLine("  continuity pins: {0}", string.Join(", ", ((IEnumerable<IPinResource>)driver.ContinuityPins).Select(p => p?.PinName)));

var host = new Host();
bool passed = true;
foreach (string job in jobs)
{
    Console.WriteLine("JOB {0}", job);
    JobResult result = host.Run(args[0], job, images, settings);
    Console.WriteLine("JOB {0}: {1}", job, result.Passed ? "PASS" : "FAIL - " + result.Failure);
    passed &= result.Passed;
    foreach (var read in result.Read)
    {
        string file = read.Key == 0 ? output : $"{output}.region{read.Key}";
        if (file != null)
        {
            File.WriteAllBytes(file, read.Value);
            Console.WriteLine("  region {0}: {1} bytes read to {2}", read.Key, read.Value.Length, file);
        }
    }
}
return passed ? 0 : 1;
