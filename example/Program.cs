/*
 * A command-line front end that takes a driver class and one or more jobs, and loads image files
 * by region index. It builds one simulated card from the driver's part, with the --card fields and
 * --ecsd bytes laid over it. Each job then runs through Host on that same card with a fresh
 * driver, so a program followed by a read sees the written data. The exit code is 0 when every job
 * passed, 1 when one failed, and 2 for a usage or file error.
 */
using DataIO.Viper.DriverInterface.Driver;
using Example;
using SdPhy;

const string Usage = "usage: DRIVER JOB... --image FILE [--region N=FILE] [--set Name=Value] [--card Name=Value] [--ecsd N=V] [--out FILE]\n"
    + "  JOB: program, verify, read, lfm or erase";
string[] knownJobs = { "program", "verify", "read", "lfm", "erase" };
var jobs = new List<string>();
var images = new Dictionary<int, byte[]>();
var settings = new List<string>();
var cardSettings = new List<string>();
var ecsdSettings = new List<string>();
string output = null;
try
{
    if (args.Length < 2)
    {
        throw new ArgumentException("a driver and at least one job are needed");
    }
    // Arguments after the driver are either options, which take the next argument as their value,
    // or job names. A repeated --image or --region for the same index keeps the last file. Options
    // with no job are accepted; they run nothing and exit with 0.
    for (int i = 1; i < args.Length; i++)
    {
        // Advances i past the value it returns, so the loop does not treat that value as a job.
        string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException($"{args[i]} needs a value");
        switch (args[i])
        {
            case "--image": images[0] = File.ReadAllBytes(Next()); break;
            case "--region":
                string[] region = Next().Split('=', 2);
                images[int.Parse(region[0])] = File.ReadAllBytes(region.Length == 2 ? region[1] : throw new ArgumentException("--region needs N=FILE"));
                break;
            case "--set": settings.Add(Next()); break;
            case "--card": cardSettings.Add(Next()); break;
            case "--ecsd": ecsdSettings.Add(Next()); break;
            case "--out": output = Next(); break;
            default:
                jobs.Add(knownJobs.Contains(args[i]) ? args[i] : throw new ArgumentException($"unknown job '{args[i]}'"));
                break;
        }
    }

    // This driver is only printed and used for the card's part, so --set values with a dot are
    // skipped here and applied in each Run instead. Manufacturer and ContinuityPins are read
    // through dynamic.
    var identity = (IDriverV2)Host.CreateDriver(args[0], settings);
    dynamic driver = identity;
    Console.WriteLine("DRIVER {0}: {1}", args[0], identity.Name);
    Console.WriteLine("  part: {0}, manufacturer: {1}, driver id: 0x{2:X}", identity.DeviceMenuName, driver.Manufacturer, identity.DriverId);
    Console.WriteLine("  foot notes: {0}", identity.FootNotes);
    Console.WriteLine("  continuity pins: {0}", string.Join(", ", ((IEnumerable<IPinResource>)driver.ContinuityPins).Select(p => p?.PinName)));

    // The card in the socket: the driver's part, but for the fields and eCSD bytes given.
    CardDescription part = Host.PartOf(identity);
    // Card fields are set before the card is built. The eCSD bytes are set after, so they
    // overwrite the built card's bytes.
    cardSettings.ForEach(setting => Host.Set(part, setting));
    var card = new SimulatedCard(part);
    foreach (string setting in ecsdSettings)
    {
        string[] ecsd = setting.Split('=', 2);
        if (ecsd.Length < 2 || !int.TryParse(ecsd[0], out int index) || index < 0 || index >= card.Ecsd.Length)
        {
            throw new ArgumentException($"--ecsd {setting}: N=V is needed, N from 0 to {card.Ecsd.Length - 1}");
        }
        // The value is decimal or 0x hex. Anything above 255 throws OverflowException, which the
        // catch below turns into a usage error.
        card.Ecsd[index] = (byte)Host.Value(typeof(byte), ecsd[1]);
    }

    // The jobs run in order on the same card; a setting an operation has not got stops them.
    var host = new Host(card);
    bool passed = true;
    foreach (string job in jobs)
    {
        Console.WriteLine("JOB {0}", job);
        JobResult result = host.Run(args[0], job, images, settings);
        Console.WriteLine("JOB {0}: {1}", job, result.Passed ? "PASS" : "FAIL - " + result.Failure);
        passed &= result.Passed;
        foreach (var read in result.Read)
        {
            // Region 0 goes to the --out file itself and region N to FILE.regionN. Each job
            // overwrites what an earlier job wrote there.
            string file = output == null || read.Key == 0 ? output : $"{output}.region{read.Key}";
            if (file != null)
            {
                File.WriteAllBytes(file, read.Value);
                Console.WriteLine("  region {0}: {1} bytes read to {2}", read.Key, read.Value.Length, file);
            }
        }
    }
    return passed ? 0 : 1;
}
catch (Exception e) when (e is ArgumentException || e is FormatException || e is InvalidCastException || e is OverflowException
    || e is IOException || e is UnauthorizedAccessException)
{
    // Only these exception types count as usage errors; any other exception is not caught here.
    Console.WriteLine("error: {0}", e.Message);
    Console.WriteLine(Usage);
    return 2;
}
