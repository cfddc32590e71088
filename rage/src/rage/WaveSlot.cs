/*
 * Builds the memory needs of one wave slot from a slot XML element and a document of built waves.
 * The constructor reads the slot's name and load type, wraps every Loadable descendant, keeps only
 * the tags for the current platform, and then calls Build once. Build gathers the banks from all
 * loadables, drops duplicates, and fills the size properties using rules that differ for BANK,
 * WAVE and STREAM slots. The two serialize methods only read what Build stored; the metadata form
 * lets slot tags raise the header, metadata and data sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;

using rage;
using rage.ToolLib;
using rage.ToolLib.Logging;

namespace rage
{
    /// <summary>
    /// Parsed from the slot's loadType attribute and chooses which sizing branch Build takes; its
    /// name is also written into the output, e.g. STREAM becomes SLOT_LOAD_TYPE_STREAM.
    /// </summary>
    public enum LoadType
    {
        BANK,
        WAVE,
        STREAM
    };

    /// <summary>
    /// One row of the slot's size report; HeaderSize and WaveSize are set only for WAVE slots and
    /// stay null for the others, while FullSize is the key the report is sorted by.
    /// </summary>
    public struct WaveSlotEntry
    {
        private string _path;
        private int _fullSize;
        private int? _headerSize;
        private int? _waveSize;

        public string Path { get { return this._path; } set { this._path = value; } }
        public int FullSize { get { return this._fullSize; } set { this._fullSize = value; } }
        public int? HeaderSize { get { return this._headerSize; } set { this._headerSize = value; } }
        public int? WaveSize { get { return this._waveSize; } set { this._waveSize = value; } }
    };

    public enum LoadableType
    {
        BANK,
        PACK,
        BANKFOLDER
    };

    public class WaveSlot
    {
        #region Private fields
        private readonly IList<Loadable> m_loadableElements;
        /// <summary>
        /// Keyed by tag key; only tags for the current platform are stored, and a later tag with
        /// the same key replaces an earlier one.
        /// </summary>
        private readonly IDictionary<string, SlotTag> m_slotTags;
        /// <summary>
        /// Number of distinct banks left after Build removes duplicates; a value of exactly one
        /// also makes the slot record a static bank.
        /// </summary>
        private int m_noOfLoadableBanks;
        /// <summary>
        /// Counts the report rows (banks for BANK and STREAM, waves for WAVE) and together with
        /// m_totalSize gives AverageSize.
        /// </summary>
        private int m_numElements;
        private string m_staticBankPath;
        /// <summary>
        /// In WAVE slots each bank's header is added once on top of every wave size, so this total
        /// can exceed the sum of the report rows.
        /// </summary>
        private long m_totalSize;
        #endregion //Private fields

        #region Public properties
        public string Name { get; private set; }
        public int MaxHeaderSize { get; private set; }       
        public uint MaxMetadataSize { get; private set; }
        /// <summary>
        /// Assigned only by the WAVE branch of Build, so BANK and STREAM slots report zero.
        /// </summary>
        public uint MaxDataSize { get; private set; }
        /// <summary>
        /// Its meaning depends on load type: the largest header-plus-two-blocks need for STREAM,
        /// the largest built bank without its header for BANK, and the largest wave plus header for
        /// WAVE.
        /// </summary>
        public int Size { get; private set; }
        public LoadType LoadType { get; private set; }
        public List<KeyValuePair<string, int>> BankHeaders { get; private set; }
        public KeyValuePair<string, int> LargestElement { get; private set; }
        public List<WaveSlotEntry> Elements { get; private set; }
        public long AverageSize 
        {
            get 
            {
                // Integer division with a guard for an empty slot; a total of 10 over 3 elements
                // gives 3, and zero elements gives 0.
                return m_numElements != 0 ? (m_totalSize / m_numElements) : 0;
            }
        }
        #endregion //Public properties

        #region Constructor(s)
        public WaveSlot(ILog log, XElement slotElement, XDocument builtWaves, audProjectSettings projectSettings)
        {
            if (slotElement == null) throw new ArgumentNullException("slotElement");
            if (builtWaves == null) throw new ArgumentNullException("builtWaves");

            XAttribute nameAttribute = slotElement.Attribute("name");
            if (nameAttribute == null) throw new FormatException("Slot does not have a \"name\" attribute");
            this.Name = nameAttribute.Value;

            XAttribute loadTypeAttribute = slotElement.Attribute("loadType");
            if (loadTypeAttribute == null) throw new FormatException("Slot does not have a \"loadType\" attribute");
            this.LoadType = Enum<LoadType>.Parse(loadTypeAttribute.Value);

            // Every Loadable anywhere under the slot element is wrapped, and each one is given the
            // slot name along with the built-waves document.
            m_loadableElements = slotElement.Descendants("Loadable").Select(loadableElement => new Loadable(loadableElement, builtWaves, this.Name)).ToList();

            m_slotTags = new Dictionary<string, SlotTag>();
            foreach (XElement tagElement in slotElement.Descendants("Tag"))
            {
                SlotTag tag = new SlotTag(tagElement);
                // Tags whose platform differs from the current project platform are dropped, so
                // the size overrides only apply to that platform.
                if (tag.Platform == projectSettings.GetCurrentPlatform().PlatformTag)
                {
                    m_slotTags[tag.Key] = tag;
                }
            }

            // Build must run last, because it reads the loadables and LoadType that were set
            // above.
            Build(log);
        }
        #endregion //Constructor(s)

        #region Public methods
        public void SerializeAsMetadataObject(XElement parentElement)
        {            
            if (m_noOfLoadableBanks > 0)
            {
                // A tag can only raise a size and never lower it; with a HeaderSize tag of 4096
                // and a computed MaxHeaderSize of 6000, 6000 is written. A tag value that is not
                // numeric makes the parse throw.
                long headerSize = m_slotTags.ContainsKey("HeaderSize") ? Math.Max((long)Int32.Parse(m_slotTags["HeaderSize"].Value), (long)MaxHeaderSize) : MaxHeaderSize;
                uint metadataSize = m_slotTags.ContainsKey("MetadataSize") ? Math.Max(UInt32.Parse(m_slotTags["MetadataSize"].Value), MaxMetadataSize) : MaxMetadataSize;
                long dataSize = m_slotTags.ContainsKey("DataSize") ? Math.Max((long)Int32.Parse(m_slotTags["DataSize"].Value), (long)MaxDataSize) : MaxDataSize;

                XElement slotElement = new XElement("Slot",
                                                    new XAttribute("name", Name),
                                                    new XElement("LoadType", string.Format("SLOT_LOAD_TYPE_{0}", LoadType)),
                                                    new XElement("MaxHeaderSize", headerSize),
                                                    new XElement("MaxMetadataSize", metadataSize),
                                                    new XElement("MaxDataSize", dataSize),
                                                    new XElement("Size", Size)
                                                    );

                // StaticBank is written only when the slot holds a single bank and loads whole
                // banks; m_staticBankPath is filled only when there is exactly one bank.
                if (m_noOfLoadableBanks == 1 && LoadType == LoadType.BANK)
                {
                    slotElement.Add(new XElement("StaticBank", m_staticBankPath));
                }

                parentElement.Add(slotElement);
            }
        }

        /// <summary>
        /// Writes the same fields as the metadata form, but as value and content attributes. It
        /// uses the computed maxima without tag overrides and writes the plain load type name.
        /// </summary>
        public void SerializeAsWaveSlotObject(XElement parentElement)
        {
            if (m_noOfLoadableBanks > 0)
            {
                XElement slotElement = new XElement("Slot",
                                                     new XElement("Name", new XAttribute("content", "ascii"), Name),
                                                     new XElement("LoadType", new XAttribute("content", "ascii"), LoadType.ToString()),
                                                     new XElement("MaxHeaderSize", new XAttribute("value", MaxHeaderSize)),
                                                     new XElement("MaxMetadataSize", new XAttribute("value", MaxMetadataSize)),
                                                     new XElement("MaxDataSize", new XAttribute("value", MaxDataSize)),
                                                     new XElement("Size", new XAttribute("value", Size))
                                                    );

                if (m_noOfLoadableBanks == 1 && LoadType == LoadType.BANK)
                {
                    slotElement.Add(new XElement("StaticBank", new XAttribute("content", "ascii"), m_staticBankPath));
                }

                parentElement.Add(slotElement);
            }
        }
        #endregion //Public methods

        #region Private methods
        private void Build(ILog log)
        {
            this.BankHeaders = new List<KeyValuePair<string, int>>();
            this.Elements = new List<WaveSlotEntry>();
            this.m_staticBankPath = string.Empty;

            var banks = new List<Bank>();

            // A loadable that throws a WaveSlotAssociationException is logged and skipped, and the
            // remaining loadables still count; any other exception leaves the constructor.
            foreach (Loadable loadable in m_loadableElements)
            {
                try
                {
                    banks.AddRange(loadable.GetLoadableBanks());
                }
                catch (WaveSlotAssociationException e)
                {
                    log.Warning("WaveSlot association exception occurred: " + e.Message);
                }
            }            

            // Distinct keeps the first of each group of banks that BankComparer treats as equal,
            // so the order of the loadables decides which copy is kept.
            banks = banks.Distinct(new BankComparer()).ToList();

            // A slot with no banks, whether because none were listed or all were skipped above,
            // cannot be built and aborts construction.
            if (banks.Count() == 0) throw new EmptyWaveslotException();

            m_noOfLoadableBanks = banks.Count();

            if (m_noOfLoadableBanks == 1)
            {
                m_staticBankPath = banks[0].Path;
            }

            foreach (Bank bank in banks)
            {
                this.BankHeaders.Add(new KeyValuePair<string, int>(bank.Name, bank.HeaderSize));
                // MaxHeaderSize starts at zero and only grows, so it ends as the largest header
                // across all banks, whatever the load type.
                if (bank.HeaderSize > this.MaxHeaderSize)
                {
                    this.MaxHeaderSize = bank.HeaderSize;
                }
            }

            string largestEntryPath = string.Empty;
            int largestEntrySize = 0;

            switch (LoadType)
            {
                case LoadType.STREAM:
                    // We need to determine the size of the block first
                    uint maxStreamMetadataSize = 0;
                    int streamingBlockSize = 0;
                    // Find the largest block size across all the banks. We need to do this before working out the buffer requirement.
                    foreach (Bank bank in banks)
                    {
                        // This first pass is needed because each bank's buffer need below uses the
                        // largest block size of any bank, not its own.
                        if (bank.StreamingBlockBytes > streamingBlockSize)
                            streamingBlockSize = bank.StreamingBlockBytes;
                    }
                    // Now check banks for the buffer requirement.
                    foreach (Bank bank in banks)
                    {
                        // Valid check.
                        if (bank.StreamingBlockBytes == 0 || bank.StreamingBlockBytes % 2048 != 0)
                            throw new ApplicationException(String.Format("Bank - \"{0}\" contains an invalid StreamingBlockByteTag.", bank.Path));

                        //The header is loaded at start of packfile, and two blocks are double buffered as we're playing (needed to determine buffer size)
                        int extraSize = streamingBlockSize * 2 + bank.HeaderSize;

                        // With a largest block of 4096 bytes and a header of 1000, the need is
                        // 4096 * 2 + 1000 = 9192. Each block size must be a non-zero multiple of
                        // 2048, otherwise the exception above stops the whole build.
                        if (extraSize > largestEntrySize)
                        {
                            largestEntryPath = bank.Name;
                            largestEntrySize = extraSize;
                        }

                        if (bank.MetadataSize > maxStreamMetadataSize)
                        {
                            maxStreamMetadataSize = bank.MetadataSize;
                        }

                        m_totalSize += extraSize;
                        m_numElements++;

                        WaveSlotEntry entry = new WaveSlotEntry();
                        entry.Path = bank.Name;
                        entry.FullSize = extraSize;

                        this.Elements.Add(entry);
                    }
                    // For streams Size is the largest single need, not a sum, since the slot only
                    // holds one streamed bank at a time.
                    this.Size = largestEntrySize;
                    this.MaxMetadataSize = maxStreamMetadataSize;
                    break;
                case LoadType.BANK:

                    int maxBankSize = 0;
                    uint maxBankMetadataSize = 0;

                    foreach (Bank bank in banks)
                    {
                        // The report path joins pack and bank name, e.g. a bank B in pack P is
                        // listed as P/B.
                        string recursiveBankPath = bank.Pack + "/" + bank.Name;

                        if (bank.BuiltSize > maxBankSize)
                        {
                            maxBankSize = bank.BuiltSize;
                        }

                        // The combined figure drives the report, the average and LargestElement,
                        // but Size below keeps only BuiltSize. A bank of 100000 bytes with a 2000
                        // byte header is listed as 102000, while Size considers 100000.
                        int combinedBankSize = bank.BuiltSize + bank.HeaderSize;

                        if (combinedBankSize > largestEntrySize)
                        {
                            largestEntryPath = recursiveBankPath;
                            largestEntrySize = combinedBankSize;
                        }

                        if (bank.MetadataSize > maxBankMetadataSize)
                        {
                            maxBankMetadataSize = bank.MetadataSize;
                        }
                        
                        m_totalSize += combinedBankSize;
                        m_numElements++;

                        WaveSlotEntry entry = new WaveSlotEntry();
                        entry.Path = recursiveBankPath;
                        entry.FullSize = combinedBankSize;

                        this.Elements.Add(entry);
                    }

                    this.Size = maxBankSize;
                    this.MaxMetadataSize = maxBankMetadataSize;
                    break;
                case LoadType.WAVE:

                    uint maxMetadataSize = 0;
                    uint maxDataSize = 0;
                    
                    foreach (Bank bank in banks)
                    {
                        // The bank header is counted in the total once per bank, even though every
                        // wave row below also includes it in its own size.
                        m_totalSize += bank.HeaderSize;

                        foreach (Wave wave in bank.Waves)
                        {
                            string recursiveWavePath = bank.Pack + "/" + bank.Name + "/" + wave.Name;
                            // Each wave is sized as if loaded with its bank's header, so a 5000
                            // byte wave in a bank with a 300 byte header needs 5300.
                            int size = wave.Size + bank.HeaderSize;

                            if (size > largestEntrySize)
                            {
                                largestEntryPath = recursiveWavePath;
                                largestEntrySize = size;
                            }

                            if (wave.MetadataSize > maxMetadataSize)
                            {
                                maxMetadataSize = wave.MetadataSize;
                            }

                            if (wave.DataSize > maxDataSize)
                            {
                                maxDataSize = wave.DataSize;
                            }

                            m_totalSize += wave.Size;
                            m_numElements++;

                            WaveSlotEntry entry = new WaveSlotEntry();
                            entry.Path = recursiveWavePath;
                            entry.FullSize = size;
                            entry.WaveSize = wave.Size;
                            entry.HeaderSize = bank.HeaderSize;

                            this.Elements.Add(entry);
                        }
                    }

                    this.Size = largestEntrySize;
                    this.MaxMetadataSize = maxMetadataSize;
                    this.MaxDataSize = maxDataSize;
                    break;
            }

            // Sorts from largest to smallest FullSize; List.Sort is not stable, so entries of
            // equal size may appear in any order.
            Elements.Sort(delegate(WaveSlotEntry x, WaveSlotEntry y)
            {
                return x.FullSize < y.FullSize ? 1 : x.FullSize > y.FullSize ? -1 : 0;
            });

            // Only the 50 largest entries are kept in the report; AverageSize and LargestElement
            // still reflect every entry.
            if (this.Elements.Count > 50)
            {
                this.Elements = new List<WaveSlotEntry>(this.Elements.Take(50));
            }

            // Taken from the running maximum rather than the trimmed list, and because the
            // comparisons use a strict greater-than, the first entry found wins a tie. A WAVE slot
            // whose banks hold no waves gives an empty path and size 0.
            this.LargestElement = new KeyValuePair<string, int>(largestEntryPath, largestEntrySize);
        }
        #endregion //Private methods
    }
}
