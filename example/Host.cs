/*
 * Runs one driver job against a SimulatedCard. The driver class is found by name in the Sd and
 * eMMC500 assemblies, created, and given its Name=Value settings by reflection. It is then wired
 * to the card and initialised, and only after that do its operations exist to take
 * TypeName.Name=Value settings. Run validates the image ranges, then powers up and runs the
 * pre-region lists, the erase, each region's slice operations in batches, and the post-region
 * lists, powering down afterwards. The card is made on first use and kept, so later jobs on the
 * same Host see what earlier ones wrote. JobResult gathers the outcome, the validation entries and
 * any data read.
 */
using System.Collections.ObjectModel;
using System.Reflection;
using DataIO.Viper.DriverInterface.Driver;
using DataIO.Viper.Fpga;
using SdPhy;

namespace Example
{
    /// <summary>What one job did to the device in the socket.</summary>
    public class JobResult
    {
        /// <summary>
        /// Set only when the whole device sequence finished without an exception. A validation
        /// failure or a refused job leaves it false.
        /// </summary>
        public bool Passed { get; set; }
        public string Failure { get; set; }
        /// <summary>
        /// Holds Validate's return value, which is true when validation failed.
        /// </summary>
        public bool ValidationFailed { get; set; }
        public List<DriverValidationError> Errors { get; } = new List<DriverValidationError>();
        /// <summary>Read jobs: the data read, by region index.</summary>
        public Dictionary<int, byte[]> Read { get; } = new Dictionary<int, byte[]>();
        /// <summary>
        /// The driver instance the job ran, so a caller can inspect its state afterwards, such as
        /// what a put command switched.
        /// </summary>
        public object Driver { get; set; }
    }

    /// <summary>
    /// The host's part: creates a driver by class name, sets it up as the host does and runs a
    /// job's operation lists against the simulated card in the socket.
    /// </summary>
    public class Host
    {
        /// <summary>
        /// Slices handed to an operation per MultiSlice. A range of 40 slices goes in batches of
        /// 16, 16 and 8.
        /// </summary>
        const int SlicesPerBatch = 16;
        /// <summary>
        /// Assembly names searched, in this order, for driver classes.
        /// </summary>
        static readonly string[] DriverAssemblies = { "Sd", "eMMC500" };

        public Host(SimulatedCard card = null)
        {
            Card = card;
        }

        /// <summary>The card in the socket; made to match the first driver's part if none was given.</summary>
        public SimulatedCard Card { get; private set; }

        /// <summary>The driver class by its name, or by its full name where two share a name.</summary>
        public static Type DriverType(string className)
        {
            // Collects every IDriver type in both assemblies whose full or short name equals the
            // argument. An exact full-name match wins. Otherwise exactly one short-name match is
            // needed; none or several give an ArgumentException that lists the candidates.
            Type[] found = DriverAssemblies.Select(Assembly.Load).SelectMany(a => a.GetTypes())
                .Where(t => (t.FullName == className || t.Name == className) && typeof(IDriver).IsAssignableFrom(t)).ToArray();
            return found.FirstOrDefault(t => t.FullName == className) ?? (found.Length == 1 ? found[0]
                : throw new ArgumentException(found.Length == 0 ? $"no driver class '{className}'"
                    : $"several driver classes are named '{className}': {string.Join(", ", found.Select(t => t.FullName))}"));
        }

        /// <summary>Step 1: the driver, with its Configurable properties set (Name=Value).</summary>
        public static IDriver CreateDriver(string className, IEnumerable<string> settings)
        {
            // Needs a public parameterless constructor. Settings whose name part, before the first
            // '=', holds a dot are meant for operations and are left for Run, because operations
            // exist only after Init.
            IDriver driver = (IDriver)Activator.CreateInstance(DriverType(className));
            foreach (string setting in settings.Where(s => !s.Split('=')[0].Contains('.')))
            {
                Set(driver, setting);
            }
            return driver;
        }

        /// <summary>A card that matches the part the driver declares.</summary>
        public static SimulatedCard CardFor(object driver) => new SimulatedCard(PartOf(driver));

        /// <summary>The part the driver declares, as a card is built from it.</summary>
        public static CardDescription PartOf(object driver)
        {
            // Reads a public property by name. A missing property or a null value gives the
            // default; any other value is converted, so a number too large for a byte throws
            // OverflowException.
            T Get<T>(string name, T otherwise)
            {
                object value = driver.GetType().GetProperty(name)?.GetValue(driver);
                return value == null ? otherwise : (T)Convert.ChangeType(value, typeof(T));
            }
            // The defaults stand in for a driver without the property. BootSizeMult counts
            // 256-page units: 4096 boot pages give 16, and the byte cast wraps from 65536 pages
            // on.
            return new CardDescription
            {
                IsEmmc = Get("IsEmmc", true),
                ChipId = Get<byte[]>("ChipId", new byte[8]),
                SectorCount = Get("NumUserPages", 0L),
                HighCapacity = Get("SdHc", true),
                BootSizeMult = (byte)(Get("NumBoot1Pages", 0L) / 256),
                HcEraseGroupSize = Get<byte>("HighCapEraseUnitSize", 1),
                HcWpGroupSize = Get<byte>("HighCapWriteProtGroupeSize", 1),
                MaxEnhancedSizeMult = Get("EnhanceUserAreaMaxSize", 0u),
                MaxPreLoadSize = Get("MaxPreLoadingDataSize", 0u),
                ExtCsdRev = Get<byte>("EmmcVersion", 7),
                ErasedByte = Get<byte>("BlankState", 0xFF),
            };
        }

        /// <summary>
        /// Runs one job (program, verify, read, lfm, erase) with the image data by region index.
        /// Settings are Name=Value for the driver or TypeName.Name=Value for an operation.
        /// </summary>
        public JobResult Run(string className, string job, IDictionary<int, byte[]> images, IList<string> settings)
        {
            var result = new JobResult();
            IDriver driver = CreateDriver(className, settings);
            result.Driver = driver;
            // Built from the first driver's part only. Later Runs on this Host reuse it, with
            // everything written so far, whatever their own settings say.
            Card ??= CardFor(driver);
            // Throws InvalidCastException for a driver that is not an SdFpgaDesign. The card and
            // DutId must be set before Init.
            var design = (SdFpgaDesign)driver;
            design.SdApi = Card;
            design.DutId = 0;
            driver.Init();

            var dut = (IDutFpga)driver;
            // The erase and the two Set2 lists are read by property name. A driver without them
            // gives null here, and they are then skipped.
            IRun erase = Property<IRun>(driver, "EraseOperation");
            IList<IRun>[] lists =
            {
                dut.PreRegionOperations, Property<IList<IRun>>(driver, "PreRegionOperationsSet2"),
                dut.PostRegionOperations, Property<IList<IRun>>(driver, "PostRegionOperationsSet2"),
            };
            // Lazy, so each operation setting walks the lists, the regions' slice operations, the
            // erase and both power steps again. Cast throws if a list holds an IRun that is not an
            // IOperation; a null erase passes through and is skipped by o?.
            IEnumerable<IOperation> operations = lists.Where(l => l != null).SelectMany(l => l).Cast<IOperation>()
                .Concat(dut.MemoryRegions.SelectMany(r => r.Operations)).Append(erase).Append(dut.PowerUp).Append(dut.PowerDown);
            // Each operation setting goes to every operation whose short type name matches. A type
            // the driver lacks matches nothing, and the setting is silently dropped. A property
            // the type lacks makes Set throw out of Run, before the device is touched.
            foreach (string setting in settings.Where(s => s.Split('=')[0].Contains('.')))
            {
                string typeName = setting.Substring(0, setting.IndexOf('.'));
                foreach (IOperation op in operations.Where(o => o?.GetType().Name == typeName))
                {
                    Set(op, setting.Substring(typeName.Length + 1));
                }
            }

            // One range per image, with the image's length and a single sub-range of the same
            // size. These are set before Validate so the driver checks the real image sizes.
            dut.MemoryRanges = images.Select(image => new MemoryRange
            {
                MemoryRegionIndex = image.Key,
                ByteLength = image.Value.Length,
                SubRangeIndexes = { new MemoryRange { MemoryRegionIndex = image.Key, ByteLength = image.Value.Length } },
            }).ToList();
            var errors = new Collection<DriverValidationError>();
            // Validate returns true on failure. Entries are printed even when it passes, since
            // they can be notes.
            result.ValidationFailed = driver.Validate(ref errors);
            result.Errors.AddRange(errors);
            foreach (DriverValidationError error in errors)
            {
                Console.WriteLine("VALIDATION: {0}", error);
            }
            if (result.ValidationFailed)
            {
                result.Failure = "validation failed";
                return result;
            }
            // The first index outside the driver's regions refuses the job before power-up. Only
            // indexes that validation let through reach this check.
            foreach (int index in images.Keys.Where(i => i < 0 || i >= dut.MemoryRegions.Count))
            {
                result.Failure = $"the driver has no region {index} (regions 0 to {dut.MemoryRegions.Count - 1})";
                Console.WriteLine("JOB REFUSED: {0}", result.Failure);
                return result;
            }
            if (job == "read" || job == "lfm")
            {
                // A read or lfm job first sends the matching put command, which can switch the
                // driver's operations before any of them run.
                Console.WriteLine("PUT: {0}", driver.Put(job == "read" ? "algo_read" : "algo_lfm"));
            }

            // PowerDown sits in a finally, so it runs whenever PowerUp succeeded, even after a
            // failing step. An exception from PowerUp itself skips it. Any exception ends the job
            // with its message as Failure and Passed left false.
            try
            {
                Step(dut.PowerUp);
                try
                {
                    // Order: the first pre-region list, the erase (program and erase jobs only),
                    // the Set2 pre-region list, the regions in MemoryRanges order, then the
                    // post-region lists. lists[0] and lists[2] must not be null, since they are
                    // used without a check.
                    lists[0].ToList().ForEach(Step);
                    if (job == "erase" || job == "program")
                    {
                        Step(erase);
                    }
                    lists[1]?.ToList().ForEach(Step);
                    foreach (MemoryRange range in dut.MemoryRanges)
                    {
                        RunRegion(dut.MemoryRegions[range.MemoryRegionIndex], range, job, images[range.MemoryRegionIndex], result);
                    }
                    lists[2].ToList().ForEach(Step);
                    lists[3]?.ToList().ForEach(Step);
                }
                finally
                {
                    Step(dut.PowerDown);
                }
                result.Passed = true;
            }
            catch (Exception e)
            {
                result.Failure = e.Message;
                Console.WriteLine("DEVICE FAILED: {0}", e.Message);
            }
            return result;
        }

        /// <summary>
        /// Runs the slice operations that the job selects over one range of one region, batch by
        /// batch.
        /// </summary>
        void RunRegion(IMemoryRegion region, MemoryRange range, string job, byte[] image, JobResult result)
        {
            bool Program(ISliceOperation op) => op is IConsumeData && op.ModifiesDevice;
            bool Verify(ISliceOperation op) => op is IConsumeData && !op.ModifiesDevice;
            // A program job runs every writing consumer first and then every non-writing one, so
            // verification starts only after all data is written. Erase and unknown jobs select
            // nothing.
            Func<ISliceOperation, bool>[] kinds = job switch
            {
                "program" => new Func<ISliceOperation, bool>[] { Program, Verify },
                "verify" => new Func<ISliceOperation, bool>[] { Verify },
                "read" or "lfm" => new Func<ISliceOperation, bool>[] { op => op is IProduceData },
                _ => Array.Empty<Func<ISliceOperation, bool>>(),
            };
            foreach (ISliceOperation op in kinds.SelectMany(kind => region.Operations.Where(kind)))
            {
                // Switched on here, whatever the settings said.
                op.Enabled = true;
                long start = range.StartByteOffset / op.SliceSize;
                // Ceiling division: a 1000-byte image with 512-byte slices gives 2 slices and a
                // 1024-byte read buffer, which is trimmed back to 1000 at the end.
                long slices = (range.ByteLength + op.SliceSize - 1) / op.SliceSize;
                byte[] read = new byte[slices * op.SliceSize];
                op.BeginRange(region, start);
                // With 40 slices, batches start at 0, 16 and 32 with counts 16, 16 and 8. Each
                // MultiSlice carries its absolute first slice, start + done.
                for (long done = 0; done < slices; done += SlicesPerBatch)
                {
                    long count = Math.Min(SlicesPerBatch, slices - done);
                    byte[] data = new byte[count * op.SliceSize];
                    var slice = new MultiSlice(count, start + done, data);
                    if (op is IProduceData producer)
                    {
                        producer.Read(slice);
                        // Producers fill slice.Data. It is copied to the batch's byte position in
                        // the read buffer, and the write path is skipped.
                        Array.Copy(slice.Data, 0, read, done * op.SliceSize, data.Length);
                        continue;
                    }
                    // Bytes past the image's end stay 0xFF. In the 1000-byte example, the last 24
                    // bytes of the only batch are padding.
                    Array.Fill(data, (byte)0xFF);
                    Array.Copy(image, done * op.SliceSize, data, 0, Math.Min(data.Length, image.Length - done * op.SliceSize));
                    // The batch is handed to the simulated card before the operation's BeginWrite
                    // and EndWrite.
                    Card.PutHostData(data);
                    ((IConsumeData)op).BeginWrite(slice);
                    ((IConsumeData)op).EndWrite(slice);
                }
                op.EndRange();
                if (op is IProduceData)
                {
                    // Trailing padding is dropped, so the data returned has the range's byte
                    // length.
                    result.Read[range.MemoryRegionIndex] = read.Take((int)range.ByteLength).ToArray();
                }
                Console.WriteLine("OPERATION {0} [{1}]: ok", op.Name, region.Name);
            }
        }

        static void Step(IRun op)
        {
            // Null steps, such as a missing erase, are skipped, and so are optional steps that are
            // disabled. A step that is not optional runs even when Enabled is false.
            if (op == null || (op.Optional && !op.Enabled))
            {
                return;
            }
            op.Run();
            Console.WriteLine("OPERATION {0}: ok", op.Name);
        }

        /// <summary>
        /// Gives null when the property is missing or its value is not a T.
        /// </summary>
        static T Property<T>(object target, string name) where T : class =>
            target.GetType().GetProperty(name)?.GetValue(target) as T;

        /// <summary>
        /// Sets a Configurable (or process) property from Name=Value, as the host's settings screen
        /// does; an operation's Enabled, which the host's operation list switches, and any field of a
        /// card's part.
        /// </summary>
        public static void Set(object target, string setting)
        {
            // Splits at the first '=', so a value may itself contain '='.
            int equals = setting.IndexOf('=');
            if (equals < 0)
            {
                throw new ArgumentException($"'{setting}' is not Name=Value");
            }
            string name = setting.Substring(0, equals), text = setting.Substring(equals + 1);
            PropertyInfo property = target.GetType().GetProperty(name);
            // A CardDescription accepts any of its properties. Other targets take only an
            // operation's Enabled, or a property marked with either attribute, including inherited
            // marks.
            if (property == null || !(target is CardDescription || (target is IOperation && name == "Enabled")
                || property.IsDefined(typeof(ConfigurableAttribute), true) || property.IsDefined(typeof(ProcessAttributesAttribute), true)))
            {
                throw new ArgumentException($"{target.GetType().Name} has no settable property '{name}'");
            }
            property.SetValue(target, Value(property.PropertyType, text));
        }

        /// <summary>A setting's value: numbers as decimal or 0x.., enums by name or number, byte arrays as hex digits.</summary>
        public static object Value(Type type, string text) =>
            type == typeof(byte[]) ? Convert.FromHexString(text.Replace("-", ""))
            : text.StartsWith("0x") && type.IsEnum ? Enum.ToObject(type, Convert.ToUInt64(text, 16))
            : text.StartsWith("0x") ? Convert.ChangeType(Convert.ToUInt64(text, 16), type)
            : type.IsEnum ? Enum.Parse(type, text)
            : Convert.ChangeType(text, type);

        /// <summary>
        /// The batch given to slice operations: its slice count, its absolute first slice and its
        /// buffer.
        /// </summary>
        record MultiSlice(long NumberOfSlices, long SliceOffset, byte[] Data) : IMultiSlice;
    }
}
