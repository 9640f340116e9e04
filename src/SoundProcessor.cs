/*
 * Analyses one audio track per run and publishes the results through a Ui.SoundProcessor object.
 * StartProcessing chooses how to get the clip from the form of its URL: an embedded asset, an
 * iTunes library export, a BASS decode to a .wav file, or a direct WWW load. Update then polls
 * that loader every frame until Clip is set. If a matching cache file exists, the results are read
 * back from it. Otherwise the clip plays on muted, sped-up AudioSources while Update samples
 * spectra and OnAudioFilterRead records amplitude into Gain; once playback ends, one
 * post-processing pass derives elevation, global intensity, shifts and beats, writes the cache and
 * calls StopProcessing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;

using UnityEngine;

/// <summary>
/// Awake has to run before StartProcessing or Update, because it creates the characteristics and
/// the sources array they use. It also indexes sources[0], so the GameObject needs at least one
/// enabled AudioSource.
/// </summary>
public class SoundProcessor : MonoBehaviour {
    /// <summary>
    /// Prefix for built-in tracks; the rest of the string is an index into EmbeddedClips,
    /// EmbeddedTitles and EmbeddedArtists, as built by MakeEmbedded.
    /// </summary>
    private const string EmbeddedPath = "embedded://";
    private const string ITunesPath = "ipod-library://";
    private const string FilePath = "file://";
    /// <summary>
    /// Size of each spectrum snapshot and of Bands; Unity's GetSpectrumData requires a power of two
    /// between 64 and 8192.
    /// </summary>
    public const int BandsCount = 64;
    /// <summary>
    /// Written as the first int of every cache file; LoadFromFile refuses files with a higher
    /// number and reads all others with ReadV1.
    /// </summary>
    private const int FileVersion = 1;
    /// <summary>
    /// Number of audio frames averaged into one Gain entry by OnAudioFilterRead; leftSamples and
    /// rightSamples are sized from it.
    /// </summary>
    private const int SamplesCount = 128;

    private Ui.SoundProcessor ui;
    private List<SpectralCharacteristic> bands;
    private string fullPath;
    private SpectralCharacteristic gain;
    private SpectralCharacteristic elevation;
    private SpectralCharacteristic globalIntensity;
    private SpectralCharacteristic extraGain;
    private SpectralCharacteristic beat;
    private SpectralCharacteristic power;
    private SpectralCharacteristic density;
    private SpectralCharacteristic coherence;
    private SpectralCharacteristic isolation;
    /// <summary>
    /// Beat times in seconds, left sorted ascending by DetectBeats because ReadTimeFloatList
    /// depends on that order; beatPowers holds the matching power at the same index.
    /// </summary>
    private List<float> beats;
    private List<float> beatPowers;
    private List<float> upShifts;
    private List<float> downShifts;

    /// <summary>
    /// Set in Update once a clip is available and reused by SaveToFile after post-processing, so
    /// the file written is the one that was looked up.
    /// </summary>
    private string cacheFileName;
    /// <summary>
    /// Starts as the URL given to StartProcessing and is replaced by the exported or decoded file
    /// URL before the clip loads, so the local cache name comes from whichever value it holds when
    /// Clip becomes available.
    /// </summary>
    private string clipUrl;
    /// <summary>
    /// StartProcessing creates at most one of these loaders; the iTunes and BASS paths end by
    /// creating clipLoader, and StopProcessing drops all of them.
    /// </summary>
    private BassAudioDecoder bassDecoder;
    private ITunesExporter iTunesExporter;
    private WWW clipLoader;
    private EmbeddedClipLoader embeddedClipLoader;

    /// <summary>
    /// Only the containers are created here; the characteristics are built in Awake, after Unity
    /// has applied serialized values such as Step and GlobalStep.
    /// </summary>
    public SoundProcessor() {
        Ui = new Ui.SoundProcessor();
        Bands = new List<SpectralCharacteristic>();
        Beats = new List<float>();
        BeatPowers = new List<float>();
        UpShifts = new List<float>();
        DownShifts = new List<float>();
    }

    public static bool IsEmbedded(string fileName) {
        return fileName.StartsWith(EmbeddedPath);
    }

    public static bool IsITunes(string fileName) {
        return fileName.StartsWith(ITunesPath);
    }

    public static string StripEmbedded(string fileName) {
        if (IsEmbedded(fileName)) {
            return fileName.Substring(EmbeddedPath.Length);
        }
        return fileName;
    }

    public static string MakeEmbedded(int index) {
        return string.Format("{0}{1}", EmbeddedPath, index);
    }

    /// <summary>
    /// Yields -1 for names without the prefix and for a suffix that is not an integer. The reset is
    /// needed because TryParse sets index to 0 on failure, which would otherwise select the first
    /// track. A parsed negative suffix is returned as is, so callers check the range.
    /// </summary>
    public static int GetEmbeddedIndex(string fileName) {
        int index = -1;
        if (IsEmbedded(fileName) && !int.TryParse(StripEmbedded(fileName), out index)) {
            index = -1;
        }
        return index;
    }

    public static string StripFile(string fileName) {
        if (fileName.StartsWith(FilePath)) {
            return fileName.Substring(FilePath.Length);
        }
        return fileName;
    }

    public static string MakeFile(string fileName) {
        return string.Format("{0}{1}", FilePath, fileName);
    }

    public Ui.SoundProcessor Ui {
        get { return ui; }
        private set { ui = value; }
    }

    public List<SpectralCharacteristic> Bands {
        get { return bands; }
        private set { bands = value; }
    }

    public string FullPath {
        get { return fullPath; }
        private set { fullPath = value; }
    }

    public SpectralCharacteristic Gain {
        get { return gain; }
        private set { gain = value; }
    }

    public SpectralCharacteristic Elevation {
        get { return elevation; }
        private set { elevation = value; }
    }

    public SpectralCharacteristic GlobalIntensity {
        get { return globalIntensity; }
        private set { globalIntensity = value; }
    }

    public SpectralCharacteristic ExtraGain {
        get { return extraGain; }
        private set { extraGain = value; }
    }

    public SpectralCharacteristic Beat {
        get { return beat; }
        private set { beat = value; }
    }

    public SpectralCharacteristic Power {
        get { return power; }
        private set { power = value; }
    }

    public SpectralCharacteristic Density {
        get { return density; }
        private set { density = value; }
    }

    public SpectralCharacteristic Coherence {
        get { return coherence; }
        private set { coherence = value; }
    }

    public SpectralCharacteristic Isolation {
        get { return isolation; }
        private set { isolation = value; }
    }

    /// <summary>
    /// DetectBeats assigns new lists to beats and beatPowers, so a list fetched here before
    /// processing finishes does not reflect later results.
    /// </summary>
    public List<float> Beats {
        get { return beats; }
        private set { beats = value; }
    }

    public List<float> BeatPowers {
        get { return beatPowers; }
        private set { beatPowers = value; }
    }

    public List<float> UpShifts {
        get { return upShifts; }
        private set { upShifts = value; }
    }

    public List<float> DownShifts {
        get { return downShifts; }
        private set { downShifts = value; }
    }

    /// <summary>
    /// While a run is active, the finish time is still below the start time, so the time elapsed so
    /// far is returned; after StopProcessing the fixed duration of the last run is returned.
    /// </summary>
    private float GetProcessingTime() {
        if (processingFinishTime < processingStartTime) {
            return Time.realtimeSinceStartup - processingStartTime;
        }
        return processingFinishTime - processingStartTime;
    }

    public List<KeyValuePair<string, KeyValuePair<string, string>>> EmbeddedTracks {
        get {
            var result = new List<KeyValuePair<string, KeyValuePair<string, string>>>();
            for (int i = 0; i < EmbeddedTitles.Length; i++) {
                result.Add(new KeyValuePair<string, KeyValuePair<string, string>>(MakeEmbedded(i), new KeyValuePair<string, string>(EmbeddedArtists[i], EmbeddedTitles[i])));
            }
            return result;
        }
    }

    /// <summary>
    /// Number of older *_bass.wav decode outputs that the cleanup in Update keeps, besides the
    /// current one.
    /// </summary>
    public int BassDecoderCacheQuota = 10;
    public int iTunesExporterCacheQuota = 10;
    public int BassDecoderBufferSize = 200000;

    /// <summary>
    /// Renders each byte as two uppercase hex digits, so a 16-byte MD5 becomes a 32-character name.
    /// </summary>
    private static string FormatMd5Hash(byte[] hash) {
        // Create a new Stringbuilder to collect the bytes 
        // and create a string.
        var sBuilder = new StringBuilder();

        // Loop through each byte of the hashed data 
        // and format each one as a hexadecimal string.
        for (int i = 0; i < hash.Length; i++) {
            sBuilder.Append(hash[i].ToString("X2"));
        }

        // Return the hexadecimal string.
        return sBuilder.ToString();
    }

    /// <summary>
    /// Hashes the file contents, not the path. Any open or read failure is logged and yields an
    /// empty string, which callers must treat as no id.
    /// </summary>
    public string CalculateFileMd5Hash(string fileName) {
        try {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                MD5 md5 = MD5.Create();

                byte[] hash = md5.ComputeHash(stream);

                return FormatMd5Hash(hash);
            }
        } catch(Exception e) {
            Debug.Log("Failed to get md5 hash for " + fileName + "\n" + e);
        }
        return string.Empty;
    }

    /// <summary>
    /// Hashes the path text as ASCII bytes; used for cache names and export ids, not for file
    /// contents.
    /// </summary>
    public string CalculateMd5Hash(string input) {
        return CalculateMd5Hash(Encoding.ASCII.GetBytes(input));
    }

    public string CalculateMd5Hash(byte[] inputBytes) {
        MD5 md5 = MD5.Create();

        byte[] hash = md5.ComputeHash(inputBytes);

        return FormatMd5Hash(hash);
    }

    /// <summary>
    /// Picks the extension by source kind: .espc for embedded tracks, .ispc for iTunes URLs and
    /// .lspc for everything else. Embedded names hash the URL plus a space and the track title, so
    /// a changed title gives a new name. An out-of-range index returns an empty string, which
    /// Update takes as no cache.
    /// </summary>
    public string GetLocalCacheFileName(string input) {
        if (IsEmbedded(input)) {
            int index = GetEmbeddedIndex(input);
            if (index < 0 || index >= EmbeddedTitles.Length) { return string.Empty; }
            var hashText = CalculateMd5Hash(input + " " + EmbeddedTitles[index]);
            return Path.Combine(Application.persistentDataPath, hashText + ".espc");
        } 
        if (IsITunes(input)) {
            var hashText = CalculateMd5Hash(input);
            return Path.Combine(Application.persistentDataPath, hashText + ".ispc");
        }
        var localHashText = CalculateMd5Hash(input);
        return Path.Combine(Application.persistentDataPath, localHashText + ".lspc");
    }

    public string GetServerCacheId(string input) {
        if (IsEmbedded(input)) { return string.Empty; }
        return CalculateFileMd5Hash(StripFile(input));
    }

    /// <summary>
    /// Layout: an Int32 count followed by one 4-byte float per item, which ReadFloatList reads
    /// back.
    /// </summary>
    private static void WriteFloatList(BinaryWriter writer, List<float> list) {
        writer.Write(list.Count);
        foreach (var item in list) {
            writer.Write(item);
        }
    }

    /// <summary>
    /// Clears the target first, so the caller's list instance is refilled rather than appended to.
    /// </summary>
    private static void ReadFloatList(BinaryReader reader, List<float> list) {
        list.Clear();
        int totalElements = reader.ReadInt32();
        for (int i = 0; i < totalElements; i++) {
            list.Add(reader.ReadSingle());
        }
    }

    /// <summary>
    /// Stores each time as whole hundredths of a second, kept modulo 65536 in a UInt16, so 12.345 s
    /// becomes 1234 and reads back as 12.34 s. Times past 655.35 s wrap around, and
    /// ReadTimeFloatList restores the lost high part.
    /// </summary>
    private static void WriteTimeFloatList(BinaryWriter writer, List<float> list) {
        writer.Write(list.Count);
        foreach(var time in list) {
            int value = (int)(time * 100.0f);
            int rest = value % 65536;
            writer.Write((ushort)rest);
        }
    }

    /// <summary>
    /// Restores wrapped times by counting each drop below the previous value as one more block of
    /// 65536. Example: 650 s is stored as 65000 and 700 s as 4464; since 4464 &lt; 65000, parts
    /// becomes 1 and the value is 65536 + 4464 = 70000, that is 700 s. This works only for
    /// ascending input whose consecutive gaps stay under 655.36 s.
    /// </summary>
    private static void ReadTimeFloatList(BinaryReader reader, List<float> list) {
        list.Clear();
        int totalElements = reader.ReadInt32();
        ushort cache = 0;
        int parts = 0;
        for (int i = 0; i < totalElements; i++) {
            ushort data = reader.ReadUInt16();
            if (data < cache) { parts++; }
            int value = parts * 65536 + data;
            cache = data;
            list.Add(value / 100.0f);
        }
    }

    /// <summary>
    /// Maps values in 0..1 to one byte each, clamping values outside that range. For example, 0.5
    /// gives 127.5, truncated to 127, which reads back as about 0.498.
    /// </summary>
    private static void WriteNormalizedFloatList(BinaryWriter writer, List<float> list) {
        writer.Write(list.Count);
        foreach (var item in list) {
            writer.Write((byte) Mathf.Clamp(item * 255.0f, 0.0f, 255.0f));
        }
    }

    private static void ReadNormalizedFloatList(BinaryReader reader, List<float> list) {
        list.Clear();
        int totalElements = reader.ReadInt32();
        for (int i = 0; i < totalElements; i++) {
            list.Add(reader.ReadByte() / 255.0f);
        }
    }

    /// <summary>
    /// The field order here must match ReadV1 exactly, because the format has no tags. Coherence,
    /// ExtraGain, Beat and the per-band characteristics are not stored.
    /// </summary>
    private void Write(BinaryWriter writer) {
        WriteTimeFloatList(writer, beats);
        WriteNormalizedFloatList(writer, beatPowers);
        WriteFloatList(writer, upShifts);
        WriteFloatList(writer, downShifts);
        gain.Write(writer, 25, false, false);
        elevation.Write(writer, 25, false, true);
        globalIntensity.Write(writer, 1, false, false);
        power.Write(writer, 3, false, false);
        density.Write(writer, 3, false, false);
        isolation.Write(writer, 3, false, false);
    }

    private bool ReadV1(BinaryReader reader) {
        ReadTimeFloatList(reader, beats);
        ReadNormalizedFloatList(reader, beatPowers);
        ReadFloatList(reader, upShifts);
        ReadFloatList(reader, downShifts);
        gain.Read(reader, MacroFrameSize);
        elevation.Read(reader, MacroFrameSize);
        globalIntensity.Read(reader, MacroFrameSize);
        power.Read(reader, MacroFrameSize);
        density.Read(reader, MacroFrameSize);
        isolation.Read(reader, MacroFrameSize);
        return true;
    }

    /// <summary>
    /// Returns false for a newer version or for any exception such as a truncated file, and Update
    /// then goes on to analyse the clip. With ForceBeatDetection set, shifts and beats are
    /// recomputed from the loaded data instead of using the stored lists.
    /// </summary>
    private bool LoadFromFile(string fileName) {
        try {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read)) {
                using (var reader = new BinaryReader(stream)) {
                    var version = reader.ReadInt32();
                    if (version > FileVersion) {
                        Debug.LogError("Unknown cached track version");
                        return false;
                    }
                    var result = ReadV1(reader);
                    if (result && ForceBeatDetection) { CalculateKeyPoints(); }
                    return result;
                }
            }
        } catch (Exception e) {
            Debug.LogWarning("Failed to read cached data:\n" + e);
        }
        return false;
    }

    /// <summary>
    /// FileMode.Create overwrites an existing cache file. Errors from the binary file or the CSV
    /// are caught together and only logged, so a CSV failure leaves the binary cache in place.
    /// </summary>
    private void SaveToFile(string fileName) {
        try {
            using (var stream = new FileStream(fileName, FileMode.Create)) {
                using (var writer = new BinaryWriter(stream)) {
                    writer.Write(FileVersion);
                    Write(writer);
                }
            }
            // Optional diagnostic export, named with a 14-digit local timestamp, a space and the
            // cache file's base name.
            if (!string.IsNullOrEmpty(CsvTargetDir)) {
                var csvName = Path.Combine(CsvTargetDir, string.Format("{0:yyyyMMddHHmmss} {1}.csv", DateTime.Now, Path.GetFileNameWithoutExtension(fileName)));
                using (var stream = new FileStream(csvName, FileMode.Create)) {
                    using (var writer = new StreamWriter(stream)) {
                        // The header carries the run summary from Update after its column names,
                        // so it has more fields than the data rows.
                        writer.WriteLine("Time;Gain;Power;Density;Isolation;Intensity;ExtraGain;" + lastCalculationSummary);
                        // Writes one row per whole unit of i up to density.Length. The first
                        // column is i × 1000; the other columns are values scaled by 100 and
                        // truncated, so 0.456 becomes 45.
                        for (float i = 0; i < density.Length; i += 1) {
                            writer.WriteLine(string.Format("{0};{1};{2};{3};{4};{5};{6}",
                                   (int)(i * 1000),
                                   (int)(gain.GetMacroValue(i) * 100.0f),
                                   (int)(power.GetMacroValue(i) * 100.0f),
                                   (int)(density.GetMacroValue(i) * 100.0f),
                                   (int)(isolation.GetMacroValue(i) * 100.0f),
                                   (int)(globalIntensity.GetValue(i, 0) * 100.0f),
                                   (int)(extraGain.GetValue(i, 0) * 100.0f)));
                        }
                    }
                }
            }
        } catch (Exception e) {
            Debug.LogWarning("Failed to write cached data:\n" + e);
        }
    }

    public string[] EmbeddedArtists;
    public string[] EmbeddedTitles;
    public TextAsset[] EmbeddedCacheFiles;

    /// <summary>
    /// Creates one characteristic per band and one for each derived curve, all sampled at Step
    /// except GlobalIntensity, which uses GlobalStep.
    /// </summary>
    void Awake() {
        for (int i = 0; i < BandsCount; i++) {
            Bands.Add(new SpectralCharacteristic(Step));
        }
        Gain = new SpectralCharacteristic(Step);
        Elevation = new SpectralCharacteristic(Step);
        GlobalIntensity = new SpectralCharacteristic(GlobalStep);
        ExtraGain = new SpectralCharacteristic(Step);
        Beat = new SpectralCharacteristic(Step);
        Power = new SpectralCharacteristic(Step);
        Density = new SpectralCharacteristic(Step);
        Coherence = new SpectralCharacteristic(Step);
        Isolation = new SpectralCharacteristic(Step);
        sources = GetComponents<AudioSource>().Where(s => s.enabled).ToArray();
        foreach (var s in sources) {
            // Near-silent volume plus the ProcessingPitch speed-up play the track faster than real
            // time to feed GetSpectrumData and OnAudioFilterRead; at pitch 8, a 240 s track is
            // read in about 30 s.
            s.volume = 0.001f;
            s.pitch = ProcessingPitch;
        }
        // Read once here; OnAudioFilterRead uses it to turn sample counts into track time, so
        // later pitch changes don't reach that conversion.
        pitch = sources[0].pitch;
        sampleRate = AudioSettings.outputSampleRate;
        int dspBufferSize, dspBufferCount;
        AudioSettings.GetDSPBufferSize(out dspBufferSize, out dspBufferCount);
        // Copies each prebuilt cache asset to persistentDataPath under its asset name plus .espc,
        // keeping existing copies unless ForceProcessing is set. A copy is found later only if the
        // asset name equals the hash that GetLocalCacheFileName produces for that track.
        foreach (var embeddedCacheFile in EmbeddedCacheFiles) {
            var cachePath = Path.Combine(Application.persistentDataPath, embeddedCacheFile.name + ".espc");
            if (!File.Exists(cachePath) || ForceProcessing) {
                File.WriteAllBytes(cachePath, embeddedCacheFile.bytes);
            }
        }

        Debug.Log(string.Format("[_SP_] Audio settings: sampleRate = {0}, {1} buffers of {2} bytes size", sampleRate, dspBufferCount, dspBufferSize));
    }

    public AudioClip Clip;
    public AudioClip[] EmbeddedClips;
    /// <summary>
    /// Makes Update skip cached results and makes Awake rewrite the embedded cache copies.
    /// </summary>
    public bool ForceProcessing = false;
    public bool ForceBeatDetection = false;
    /// <summary>
    /// When non-empty, SaveToFile also writes a CSV dump into this directory.
    /// </summary>
    public string CsvTargetDir = "";

    private float processingStartTime = 0;
    private float processingFinishTime = 0;

    private AudioSource[] sources;
    /// <summary>
    /// How many entries of sources have been started in the current run; StartProcessing and
    /// StopProcessing reset it to 0.
    /// </summary>
    private int activeSources = 0;
    public float TimeShift = 0.0f;
    private int sampleRate = 0;
    /// <summary>
    /// currentSample is the fill position inside leftSamples and rightSamples. readSamples counts
    /// every frame OnAudioFilterRead has seen since the run started, and readTime later converts it
    /// to track seconds.
    /// </summary>
    private int currentSample = 0;
    private int readSamples = 0;

    /// <summary>
    /// Set when playback ends, so the next Update runs the post-processing pass once.
    /// </summary>
    private bool postProcessing = false;
    private float readTime = 0.0f;
    /// <summary>
    /// -1 means no read pass has started; Update sets it on the first frame with a ready clip and
    /// resets it when playback ends.
    /// </summary>
    private float readingStartTime = -1;

    private string lastCalculationSummary;

    // Bands
    public int ProcessingPitch = 8;
    /// <summary>
    /// Reused buffer for each spectrum read, so no array is allocated per frame.
    /// </summary>
    private float[] sampleBands = new float[BandsCount];

    // Gain & Elevation
    public float ShiftDetectionRange = 5;
    public float ShiftDeadZone = 0.08f;
    /// <summary>
    /// Spacing of GlobalIntensity samples in seconds. It also divides ShiftDetectionRange, so 5 /
    /// 1.0 gives a range of 5 samples.
    /// </summary>
    public float GlobalStep = 1.0f;
    /// <summary>
    /// Sampling step in seconds for the gain-derived curves and for the loops in DetectBeats and
    /// post-processing.
    /// </summary>
    public float Step = 0.03f;

    // Beats
    public int MacroFrameSize = 20;
    public int BeatMargin = 20;
    public int BeatCooldown = 2;
    public int BeatSpread = 5;
    public float FullBeatSampleExtent = 0.7f;
    /// <summary>
    /// Minimum peak height on the beat curve for a peak to become a beat candidate.
    /// </summary>
    public float BeatPowerThreshold = 0.2f;
    public int BeatDurationThreshold = 1;
    /// <summary>
    /// Two candidates whose key points lie closer than this many seconds can't both become beats;
    /// the stronger one, which is checked first, wins.
    /// </summary>
    public float BeatCooldownTime = 0.01f;
    // Shifts
    public float ShiftStep = 0.3f;
    public float ShiftCooldown = 5.0f;
    public float ShiftSpread = 2.0f;

    // Spectral characteristics
    public float DenseBandThreshold = 0.2f;
    /// <summary>
    /// A band above this value can start an isolated peak in GetIsolatedBands.
    /// </summary>
    public float IsolatedBandThreshold = 0.47f;
    /// <summary>
    /// Fraction of the peak's value that a nearby band must fall below to count as the peak's edge;
    /// 0.02 of 0.8 is 0.016.
    /// </summary>
    public float IsolatedSideBandsThreshold = 0.02f;
    /// <summary>
    /// Isolation rises linearly from 0 at IsolationDeadZone peaks to 1 at IsolationDeadZone +
    /// FullIsolation peaks; with the defaults, 5 peaks give 0, 8 give 0.6 and 10 give 1.
    /// </summary>
    public float FullIsolation = 5.0f;
    public float IsolationDeadZone = 5.0f;
    /// <summary>
    /// How many bands to search on each side of a candidate peak; the scan also stays that many
    /// bands away from both ends of the array.
    /// </summary>
    public int IsolatedPeakMaxSpread = 2;

    public float InsaneBeatThreshold = 0.1f;
    public float HardcoreBeatThreshold = 0.6f;

    /// <summary>
    /// A band above IsolatedBandThreshold counts as a peak if, within IsolatedPeakMaxSpread bands
    /// on each side, some band drops below IsolatedSideBandsThreshold times its value. When
    /// isolatedBands is given, the bands strictly between the two edges are added to it. Example
    /// with spread 2: a peak of 0.8 has right neighbours 0.5 and 0.01 and left neighbour 0.005, so
    /// the edges are +2 and -1, and bands i and i+1 are added.
    /// </summary>
    private int GetIsolatedBands(float[] bands, List<int> isolatedBands) {
        var isolatedPeaksCount = 0;
        for (int i = IsolatedPeakMaxSpread; i < bands.Length - IsolatedPeakMaxSpread; i++) {
            if (bands[i] > IsolatedBandThreshold) {
                int representativeRight = 0;
                int representativeLeft = 0;
                for (int j = 1; j <= IsolatedPeakMaxSpread; j++) {
                    if (representativeRight == 0 && bands[i + j] < IsolatedSideBandsThreshold * bands[i]) {
                        representativeRight = j;
                    }
                    if (representativeLeft == 0 && bands[i - j] < IsolatedSideBandsThreshold * bands[i]) {
                        representativeLeft = -j;
                    }
                }
                if (representativeRight != 0 && representativeLeft != 0) {
                    isolatedPeaksCount++;
                    if (isolatedBands != null) {
                        for (int k = representativeLeft + 1; k <= representativeRight - 1; k++) {
                            isolatedBands.Add(i + k);
                        }
                    }
                    // Jumps past the right edge so a peak's bands are not scanned again; with the
                    // loop's own increment, the scan resumes one band after the edge.
                    i += representativeRight;
                }
            }
        }
        return isolatedPeaksCount;
    }

    /// <summary>
    /// Uses only the interior bands, since each needs both neighbours. Power is their mean, and
    /// density is the share above DenseBandThreshold. Coherence is 1 minus the summed distance of
    /// each band from the average of its neighbours, divided by half the interior count (31 for 64
    /// bands) and clamped to 0..1.
    /// </summary>
    private void CalculateSpectralCharacteristics(float[] bands, out float power, out float density, out float coherence, out float isolation) {
        power = 0.0f;
        density = 0.0f;
        coherence = 0.0f;
        isolation = 0.0f;
        var cumulativeError = 0.0f;
        for (uint i = 1; i < bands.Length - 1; i++) {
            power += bands[i];
            var interpolation = (bands[i - 1] + bands[i + 1]) / 2;
            cumulativeError += Mathf.Abs(interpolation - bands[i]);
            if (bands[i] > DenseBandThreshold) {
                density += 1;
            }
        }
        power /= bands.Length - 2;
        density /= bands.Length - 2;
        coherence = Mathf.Clamp01(1 - cumulativeError / ((bands.Length - 2) / 2.0f));
        isolation = Mathf.Clamp01(Mathf.Clamp01((GetIsolatedBands(bands, null) - IsolationDeadZone) / FullIsolation));
    }

    /// <summary>
    /// The order matters. DetectShifts sets ExtraGain from global intensity and reads it;
    /// DetectBeats then replaces extraGain with its onset curve, which is what remains afterwards.
    /// </summary>
    private void CalculateKeyPoints() {
        DetectShifts();
        DetectBeats();
    }

    /// <summary>
    /// Samples the gain and density macro curves once per GlobalStep as percentages and stores the
    /// sum of their squares times 0.001. For example, gain 0.5 and density 0.3 give 2500 + 900 =
    /// 3400, stored as 3.4 before smoothing.
    /// </summary>
    private void CalculateGlobalIntensity() {
        globalIntensity.Clear();
        for (float time = 0; time < Ui.TrackLength; time+=GlobalStep) {
            float cGain = gain.GetMacroValue(time) * 100;
            float cDensity = density.GetMacroValue(time) * 100;
            globalIntensity.Add(cGain * cGain + cDensity * cDensity);
        }
        globalIntensity.Mul(0.001f);
        globalIntensity.MedianSmooth(8);
        globalIntensity.Sqr();
        globalIntensity.CalculateMacroValues(1);
    }

    /// <summary>
    /// Works in three stages: an onset curve in extraGain built from rises in gain, a beat curve
    /// built from rises in that onset curve, then peak picking on the beat curve. Each curve adds
    /// how far the value at 2 exceeds the macro value and how far the value at 0 exceeds the value
    /// at 2, both floored at zero. The onset curve also weights that sum by gain's value at 2.
    /// </summary>
    private void DetectBeats() {
        Debug.Log("[_SP_] Detecting beats");
        extraGain = new SpectralCharacteristic(Step);
        for (float time = 0; time < Ui.TrackLength; time += Step) {
            float aheadJump = Mathf.Max(0.0f, gain.GetValue(time, 2) - gain.GetMacroValue(time));
            float aheadJumpLocal = Mathf.Max(0.0f, gain.GetValue(time, 0) - gain.GetValue(time, 2));
            float aheadJumpTotal = aheadJump + aheadJumpLocal;
            aheadJumpTotal *= gain.GetValue(time, 2);
            extraGain.Add(aheadJumpTotal);
        }
        extraGain.Normalize();
        extraGain.CalculateMacroValues(MacroFrameSize);
        beat.Clear();
        for (float time = 0; time < Ui.TrackLength; time += Step) {
            float aheadJump = Mathf.Max(0.0f, extraGain.GetValue(time, 2) - extraGain.GetMacroValue(time));
            float aheadJumpLocal = Mathf.Max(0.0f, extraGain.GetValue(time, 0) - extraGain.GetValue(time, 2));
            float aheadJumpTotal = aheadJump + aheadJumpLocal;
            beat.Add(aheadJumpTotal);
        }
        beat.Normalize();
        beat.CalculateMacroValues(MacroFrameSize);

        beats.Clear();
        beatPowers.Clear();
        var inPeak = false;
        var peakPower = 0.0f;
        var peakStart = 0.0f;
        var peakHeight = 0.0f;
        var maxPeak = 0.0f;
        var keyPoints = new List<float>();
        var peakFlags = new List<bool>();
        var peaks = new List<KeyValuePair<float, int>>();
        // Seeds the key points with two positions 0.05 s inside each end of the track, at indexes
        // 0 and 1; they become beats only through the normalization branch below.
        keyPoints.Add(0.05f);
        keyPoints.Add(Ui.TrackLength - 0.05f);
        peakFlags.Add(false);
        peakFlags.Add(false);
        // A peak opens when the beat value exceeds its macro value by more than 1e-4. It
        // accumulates that excess as its power, tracks its maximum height, and closes when the
        // excess falls below 1e-4. It becomes a candidate only if its height exceeds
        // BeatPowerThreshold, and it is placed at the midpoint of its start and end times.
        for (float time = 0; time < Ui.TrackLength; time += Step) {
            var signalValue = beat.GetValue(time, 0);
            var characteristic = signalValue - beat.GetMacroValue(time);
            if (inPeak) {
                if (peakHeight < signalValue) { peakHeight = signalValue; }
                if (characteristic < 1.0E-4f) {
                    if (peakHeight > BeatPowerThreshold) {
                        if (maxPeak < peakHeight) { maxPeak = peakHeight; }
                        peaks.Add(new KeyValuePair<float, int>(peakPower, keyPoints.Count));
                        keyPoints.Add((time + peakStart) / 2.0f);
                        peakFlags.Add(false);
                    }
                    inPeak = false;
                    // The closing step is consumed, so a new peak can open only from the next
                    // step.
                    continue;
                }
                peakPower += characteristic;
                continue;
            }
            if (characteristic <= 1.0E-4f) { continue; }
            peakStart = time;
            inPeak = true;
            peakPower = characteristic;
            peakHeight = signalValue;
        }
        // When a candidate is taller than 1e-3, powers are divided by the largest candidate height
        // and the two boundary points join with power 1.0. Otherwise powers stay unscaled and the
        // boundary points are not added.
        if (maxPeak > 1.0E-3f) {
            var finalPeaks = new List<KeyValuePair<float, int>>();
            finalPeaks.Add(new KeyValuePair<float, int>(1.0f, 0));
            finalPeaks.Add(new KeyValuePair<float, int>(1.0f, 1));
            foreach (var peak in peaks) {
                finalPeaks.Add(new KeyValuePair<float, int>(peak.Key / maxPeak, peak.Value));
            }
            peaks = finalPeaks;
        }
        // Strongest first, so in the spacing check below a stronger candidate is accepted before a
        // weaker neighbour.
        peaks.Sort((a, b) => b.Key.CompareTo(a.Key));
        foreach (var candidatePeak in peaks) {
            var peakIndex = candidatePeak.Value;
            var tooNearPeak = false;
            // Walks outward through keyPoints by index on each side, stopping at the first point
            // farther away than BeatCooldownTime. Any already accepted point inside that window
            // rejects the candidate; with the default 0.01 s, a candidate at 10.000 s is rejected
            // if 10.005 s was accepted.
            for (var side = -1; side <= 1; side += 2) {
                for (var offset = 1; offset < keyPoints.Count; offset++) {
                    var otherPeakIndex = peakIndex + offset * side;
                    if (otherPeakIndex < 0 || otherPeakIndex >= keyPoints.Count) { break; }
                    var distance = Mathf.Abs(keyPoints[peakIndex] - keyPoints[otherPeakIndex]);
                    if (distance > BeatCooldownTime) { break; }
                    if (peakFlags[otherPeakIndex]) { tooNearPeak = true; }
                }
                if (tooNearPeak) { break; }
            }
            if (tooNearPeak) { continue; }
            peakFlags[peakIndex] = true;
            beats.Add(keyPoints[peakIndex]);
            beatPowers.Add(candidatePeak.Key);
        }
        // Re-sorts the accepted beats by time while keeping each power paired, because acceptance
        // followed power order and the cache encoding needs ascending times.
        var sortedBeats = new List<KeyValuePair<float, float>>();
        for (int beatIndex = 0; beatIndex < beats.Count; beatIndex++) {
            sortedBeats.Add(new KeyValuePair<float, float>(beats[beatIndex], beatPowers[beatIndex]));
        }
        sortedBeats.Sort((a, b) => a.Key.CompareTo(b.Key));
        beats = sortedBeats.Select(b => b.Key).ToList();
        beatPowers = sortedBeats.Select(b => b.Value).ToList();
        // Beats per minute over the whole track: 200 beats in 100 s give 120. Tracks shorter than
        // 1 s report 0.
        Ui.Bpm = Ui.TrackLength < 1 ? 0 : (int)(60 * beats.Count / Ui.TrackLength);
    }

    /// <summary>
    /// Builds ExtraGain from globalIntensity, derives shifts over ShiftDetectionRange / GlobalStep
    /// samples, reshapes it with the listed normalization, scaling and dead-zone steps, and then
    /// lets it fill upShifts and downShifts.
    /// </summary>
    private void DetectShifts() {
        Debug.Log("[_SP_] Detecting Shifts");
        ExtraGain = new SpectralCharacteristic(globalIntensity);
        ExtraGain.MakeShifts((int)(ShiftDetectionRange / GlobalStep));
        ExtraGain.SignedNormalize();
        ExtraGain.Mul(100.0f);
        ExtraGain.SignedSqr();
        ExtraGain.SignedNormalize();
        ExtraGain.DeadZone(ShiftDeadZone);
        upShifts.Clear();
        downShifts.Clear();
        extraGain.DetectShifts(upShifts, downShifts);
    }

    /// <summary>
    /// Does nothing until results are ready. Isolation is judged on each band's value at 2, while
    /// the displayed power uses the value at 1, both at the given time.
    /// </summary>
    public void UpdateSoundSnapshot(float time) {
        if (!Ui.DataIsReady) { return; }
        Ui.SoundSnapshot.SetBandsCount(Bands.Count);
        var bandValues = Bands.Select(b => b.GetValue(time, 2)).ToArray();
        var isolatedBands = new List<int>();
        GetIsolatedBands(bandValues, isolatedBands);
        for (int i = 0; i < Bands.Count; i++) {
            Ui.SoundSnapshot.Bands.GetItem(i).Power = Bands[i].GetValue(time, 1);
            Ui.SoundSnapshot.Bands.GetItem(i).SetIsolated(isolatedBands.Contains(i));
        }
    }

    public bool StreamSounds = true;
    /// <summary>
    /// Decides which half of Update runs: loading while no clip is assigned, analysis once one is.
    /// </summary>
    private bool HasClip { get { return Clip != null; } }
    private bool ClipIsReady { get { return Clip != null && Clip.isReadyToPlay; } }
    private float pitch = 1.0f;
    /// <summary>
    /// A source without a clip reports 0, so it never advances CurrentPosition.
    /// </summary>
    private float GetSourceTime(AudioSource s) {
        if(s.clip != null) { return s.time; }
        return 0.0f;
    }

    private float[] leftSamples = new float[SamplesCount];
    private float[] rightSamples = new float[SamplesCount];

    /// <summary>
    /// Drives one run as a per-frame state machine. While no clip is set, it polls whichever loader
    /// is active and, once a clip exists, tries the cache. With a clip, it starts playback, samples
    /// spectra each frame, and runs post-processing once after playback ends. Progress and
    /// processing time are refreshed on every frame that reaches the end.
    /// </summary>
    void Update() {
        if (!Ui.OperationInProgress) { return; }
        if (!HasClip) {
            if (iTunesExporter != null && iTunesExporter.isDone) {
                if (!string.IsNullOrEmpty(iTunesExporter.error)) {
                    Ui.DataIsReady = false;
                    Ui.ErrorMessage = SpError.TrackExportError.ToString();
                    Debug.LogWarning(Ui.ErrorMessage);
                    StopProcessing();
                    return;
                }
                clipUrl = iTunesExporter.exportedUrl;
                Debug.Log("[_SP_] Starting clip load from URL " + clipUrl);
                clipLoader = new WWW(clipUrl);
                iTunesExporter = null;
            }
            // The BASS decoder is advanced by hand each frame; when it finishes, its .wav output
            // is loaded through WWW as a file URL.
            if (bassDecoder != null) {
                bassDecoder.Update();
                if (bassDecoder.Error) {
                    Ui.DataIsReady = false;
                    Ui.ErrorMessage = SpError.TrackExportError.ToString();
                    Debug.LogWarning(Ui.ErrorMessage);
                    StopProcessing();
                    bassDecoder = null;
                    return;
                }
                if (bassDecoder.IsFinished) {
                    clipUrl = MakeFile(bassDecoder.DestinationUrl);
                    Debug.Log("[_SP_] Starting clip load from URL " + clipUrl);
                    clipLoader = new WWW(clipUrl);
                    // cleanup cache
                    var directory = Path.GetDirectoryName(bassDecoder.DestinationUrl);
                    var loadedFiles = new List<string>();
                    // Keeps the newest BassDecoderCacheQuota older decode outputs by creation time
                    // and deletes the rest. The file just produced is excluded, so with the
                    // default of 10, up to 11 such files remain.
                    foreach (var pathName in Directory.GetFiles(directory, "*_bass.wav")) {
                        var fileName = Path.Combine(directory, pathName);
                        if (fileName == bassDecoder.DestinationUrl) { continue; }
                        loadedFiles.Add(fileName);
                    }
                    loadedFiles.Sort((a, b) => DateTime.Compare(File.GetCreationTime(b), File.GetCreationTime(a)));
                    int totalSavedFiles = 0;
                    foreach (var fileName in loadedFiles) {
                        totalSavedFiles++;
                        if (totalSavedFiles > BassDecoderCacheQuota) {
                            File.Delete(fileName);
                        }
                    }
                    // cleanup complete
                    bassDecoder = null;
                }
            }
            // An embedded clip that resolves to null ends the run with EmbeddedClipNotFound.
            if (embeddedClipLoader != null && embeddedClipLoader.isDone) {
                Clip = embeddedClipLoader.clip;
                embeddedClipLoader = null;
                if (Clip == null) {
                    Ui.DataIsReady = false;
                    Ui.ErrorMessage = SpError.EmbeddedClipNotFound.ToString();
                    Debug.LogWarning(Ui.ErrorMessage);
                    StopProcessing();
                    return;
                }
                Ui.TrackLength = Clip.length;
                Debug.Log("[_SP_] embeddedClipLoader - length = " + Ui.TrackLength);
            }
            if (clipLoader != null && clipLoader.isDone) {
                if (!string.IsNullOrEmpty(clipLoader.error)) {
                    Ui.DataIsReady = false;
                    Ui.ErrorMessage = SpError.FileLoadError.ToString();
                    Debug.LogWarning(Ui.ErrorMessage + "\n" + clipLoader.error);
                    StopProcessing();
                    return;
                }
                // A streamed clip that comes back null or empty is retried as a fully loaded clip
                // before the format is judged unsupported.
                Clip = clipLoader.GetAudioClip(true, StreamSounds);
                if ((Clip == null || Clip.samples == 0) && StreamSounds) {
                    // try to load not as streamed
                    Clip = clipLoader.GetAudioClip(true, false);
                }
                clipLoader.Dispose();
                clipLoader = null;
                if (Clip == null || Clip.channels == 0 || Clip.samples == 0) {
                    Ui.DataIsReady = false;
                    Ui.ErrorMessage = SpError.UnsupportedFormat.ToString();
                    Debug.LogWarning(Ui.ErrorMessage);
                    StopProcessing();
                    return;
                }
                Ui.TrackLength = Clip.length;
                Debug.Log("[_SP_] clipLoader: " + Ui.TrackLength + " s / " + Clip.samples + " samples / " + Clip.channels + " channels / " + Clip.frequency + " Hz / ready = " + Clip.isReadyToPlay);
            }
            // Runs on the frame the clip arrives and only then, since later frames take the other
            // branch. A cache hit ends the run without playing the clip, while ForceProcessing or
            // three or more touches skip the cache. A failed read falls through to analysis.
            if (Clip != null) {
                cacheFileName = GetLocalCacheFileName(clipUrl);
                Debug.Log("[_SP_] Looking up local cache file " + cacheFileName);
                if (!string.IsNullOrEmpty(cacheFileName) && File.Exists(cacheFileName) && !ForceProcessing && Input.touchCount < 3) {
                    Debug.Log("[_SP_] Loading from cache file " + cacheFileName);
                    if (LoadFromFile(cacheFileName)) {
                        Ui.Bpm = Ui.TrackLength < 1 ? 0 : (int)(60 * Beats.Count / Ui.TrackLength);
                        Ui.DataIsReady = true;
                        StopProcessing();
                        return;
                    }
                }
            }
        } else {
            // For streamed clips, this waits until Unity reports the clip ready to play.
            if (!ClipIsReady) { return; }
            if (readingStartTime < 0) {
                readingStartTime = Time.time;
                readSamples = 0;
            }
            // Runs once, because the StopProcessing call at its end clears postProcessing and
            // OperationInProgress.
            if (postProcessing) {
                if (!Ui.DataIsReady) {
                    // readTime is the track time covered by OnAudioFilterRead's samples.
                    // Stretching gain's key times by TrackLength / readTime aligns them with the
                    // clip; for example, 180 / 175 gives about 1.029.
                    gain.ScaleKeyFramesTime(Ui.TrackLength / readTime);
                    gain.CalculateValues();
                    power.CalculateValues();
                    density.CalculateValues();
                    coherence.CalculateValues();
                    isolation.CalculateValues();
                    foreach (var band in Bands) { band.CalculateValues(); }

                    gain.Normalize();
                    power.Normalize();

                    gain.CalculateMacroValues(MacroFrameSize);
                    power.CalculateMacroValues(MacroFrameSize);
                    density.CalculateMacroValues(MacroFrameSize);
                    coherence.CalculateMacroValues(MacroFrameSize);
                    isolation.CalculateMacroValues(MacroFrameSize);

                    // Elevation is gain's value at 2 minus its macro value at each Step, then
                    // blurred, normalized and shaped with the named signed operations.
                    elevation = new SpectralCharacteristic(Step);
                    for (float time = 0; time < Ui.TrackLength; time += Step) {
                        elevation.Add(gain.GetValue(time, 2) - gain.GetMacroValue(time));
                    }
                    elevation.Blur(2, 50);
                    elevation.SignedNormalize();
                    elevation.SignedSin();

                    CalculateGlobalIntensity();
                    CalculateKeyPoints();
                    Ui.DataIsReady = true;

                    // Tracks of 1 s or less are not cached.
                    if (Ui.TrackLength > 1) {
                        SaveToFile(cacheFileName);
                    }
                    StopProcessing();
                }
            } else if (!Ui.DataIsReady) {
                // Every started source plays the same clip at the same pitch. A reading is
                // recorded only when its time passes CurrentPosition, so repeats of the same
                // position from several sources are dropped.
                for (int idx = 0; idx < activeSources; idx++) {
                    AudioSource source = sources[idx];
                    var sourceTime = GetSourceTime(source);
                    soundPlayTime = sourceTime;
                    if (sourceTime > Ui.CurrentPosition) {
                        Ui.CurrentPosition = sourceTime;
                    } else {
                        continue;
                    }
                    source.GetSpectrumData(sampleBands, 0, FFTWindow.BlackmanHarris);
                    // Compresses each magnitude with log10(9x + 1), which maps 0..1 onto 0..1, and
                    // boosts higher bands by twice the fourth root of the index. For x = 1 at band
                    // 16 this gives 1 × 2 × 2 = 4; band 0 always ends up as 0.
                    for (int i = 0; i < sampleBands.Length; i++) { sampleBands[i] = Mathf.Log10(sampleBands[i] * 9 + 1) * Mathf.Sqrt(Mathf.Sqrt(i)) * 2; }
                    float power;
                    float density;
                    float coherence;
                    float isolation;
                    CalculateSpectralCharacteristics(sampleBands, out power, out density, out coherence, out isolation);
                    Power.Add(sourceTime, power);
                    Density.Add(sourceTime, density);
                    Coherence.Add(sourceTime, coherence);
                    Isolation.Add(sourceTime, isolation);
                    for (int bandIndex = 0; bandIndex < BandsCount; bandIndex++) {
                        Bands[bandIndex].Add(Ui.CurrentPosition, sampleBands[bandIndex]);
                    }
                }
                // The end of playback is detected when the first source stops. A TrackLength that
                // is still 0 falls back to the last recorded position.
                if (activeSources > 0 && !sources[0].isPlaying) {
                    if (Ui.TrackLength == 0.0f) {
                        Ui.TrackLength = Ui.CurrentPosition;
                    }
                    playFinish = DateTime.Now;
                    // Converts the frames seen by OnAudioFilterRead into track seconds: 1,050,000
                    // frames at pitch 8 and 48000 Hz give 175 s.
                    readTime = readSamples * sources[0].pitch / sampleRate;
                    lastCalculationSummary = string.Format("{0} >= {1}, readTime: {2}s = {3} * {4} / {5}, realTime: {6}s, {7}, clipLoadTime: {8}s, clipPlayTime: {9}s, Streamed: {10}", Ui.CurrentPosition, Ui.TrackLength, readTime, readSamples, sources[0].pitch, sampleRate, Time.time - readingStartTime, clipUrl, (playStart - processingStart).TotalSeconds, (playFinish - playStart).TotalSeconds, StreamSounds);
                    Debug.Log("[_SP_] Finalizing characteristics. " + lastCalculationSummary);
                    readingStartTime = -1;
                    sources[0].Stop();
                    postProcessing = true;
                } else {
                    // Starts every remaining source in the same frame; this happens on the first
                    // analysis frame, while activeSources is still 0.
                    while (activeSources < sources.Length) {
                        playStart = DateTime.Now;
                        lastSoundPlayTime = 0;
                        soundPlayTime = 0;
                        if (Clip != null) {
                            sources[activeSources].clip = Clip;
                        }
                        sources[activeSources].Play();
                        activeSources++;
                        Debug.Log("[_SP_] Adding source (pitch = " + sources[activeSources-1].pitch + "). Total sources: " + activeSources);
                    }
                }
            }
        }
        Ui.ProcessingTime = GetProcessingTime();
        Ui.Progress = CalculateProgress();
    }

    /// <summary>
    /// Wall-clock stamps used only in the summary text.
    /// </summary>
    DateTime processingStart;
    DateTime playStart;
    DateTime playFinish;
    float lastSoundPlayTime = 0;
    float soundPlayTime = 0;

    /// <summary>
    /// Unity calls this on the audio thread with interleaved samples, so readSamples, currentSample
    /// and Gain are shared with the main thread. Every SamplesCount frames it averages the absolute
    /// sample values of each channel, averages the two channel means, and adds the result as gain
    /// at the block's start time; mono input counts its one channel as both. Example: a block
    /// ending at readSamples 256 with pitch 8 at 48000 Hz starts at 128 × 8 / 48000 ≈ 0.0213 s.
    /// </summary>
    void OnAudioFilterRead(float[] data, int channels) {
        for (int i = 0; i < data.Length; i += channels) {
            leftSamples[currentSample] = data[i];
            rightSamples[currentSample] = channels == 1 ? data[i] : data[i + 1];
            currentSample++;
            readSamples++;
            if (currentSample < SamplesCount) { continue; }
            currentSample = 0;
            float time = (readSamples - SamplesCount) * pitch / sampleRate;

            var leftTotal = 0.0f;
            foreach (var sample in leftSamples) {
                leftTotal += Mathf.Abs(sample);
            }
            leftTotal /= leftSamples.Length;

            var rightTotal = 0.0f;
            foreach (var sample in rightSamples) {
                rightTotal += Mathf.Abs(sample);
            }
            rightTotal /= rightSamples.Length;

            var total = (leftTotal + rightTotal) / 2.0f;
            Gain.Add(time, total);
        }
    }

    /// <summary>
    /// Weights loading at 0.2 and playback position at 0.8; the zero-weight terms add nothing.
    /// Loading counts as 0 during an iTunes export, as the WWW progress during a load, and as 1
    /// otherwise. A loaded track halfway through 180 s gives 0.2 + 0.4 = 0.6.
    /// </summary>
    private float CalculateProgress() {
        if (!Ui.OperationInProgress) { return 0.0f; }
        float progress = 0.0f;
        progress += 0.0f;
        progress += 0.200f * Mathf.Clamp01(iTunesExporter != null ? 0.0f : (clipLoader != null ? clipLoader.progress : 1));
        progress += 0.000f * Mathf.Clamp01(activeSources / (float)sources.Length);
        progress += 0.800f * Mathf.Clamp01(Ui.TrackLength > float.Epsilon ? Ui.CurrentPosition / Ui.TrackLength : 0.0f);
        progress += 0.0f;
        return progress;
    }

    public void StartProcessing(string clipUrl) {
        if (Ui.OperationInProgress) { return; }
        Debug.Log("[_SP_] Starting sound processing");
        FullPath = clipUrl;
        cacheFileName = string.Empty;
        this.clipUrl = clipUrl;
        postProcessing = false;
        readTime = 0;
        processingFinishTime = 0.0f;
        processingStartTime = Time.realtimeSinceStartup;
        processingStart = DateTime.Now;
        Clip = null;
        foreach (var band in Bands) {
            band.Clear();
        }
        Gain.Clear();
        Power.Clear();
        Density.Clear();
        Coherence.Clear();
        Isolation.Clear();
        currentSample = 0;
        readSamples = 0;
        Ui.DataIsReady = false;
        Ui.ErrorMessage = string.Empty;
        Ui.TrackLength = 0.0f;
        Ui.CurrentPosition = 0.0f;
        foreach (var source in sources) {
            source.time = 0;
            source.Stop();
            source.clip = null;
        }
        activeSources = 0;
        Ui.OperationInProgress = true;
        var bassStream = GetComponent<BassStreamingAudioSource>();
        // Cleared here and set only on the BASS path, to the plain file path.
        if (bassStream != null) { bassStream.Url = string.Empty; }

        int embeddedIndex = GetEmbeddedIndex(clipUrl);
        if(embeddedIndex >= 0 && embeddedIndex < EmbeddedClips.Length) {
            Debug.Log("[_SP_] Loading embedded clip");
            embeddedClipLoader = new EmbeddedClipLoader(EmbeddedClips[embeddedIndex]);
        } else if (IsITunes(clipUrl)) {
            Debug.Log("[_SP_] Starting export from URL " + clipUrl);
            iTunesExporter = new ITunesExporter(clipUrl, CalculateMd5Hash(clipUrl), iTunesExporterCacheQuota);
        } else if (!clipUrl.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)) {
            Debug.Log("[_SP_] Starting decoding from URL " + clipUrl);
            bassDecoder = new BassAudioDecoder(StripFile(clipUrl), Path.Combine(Application.persistentDataPath, CalculateMd5Hash(clipUrl) + "_bass.wav"), BassDecoderBufferSize, 16);
            if (bassStream != null) { bassStream.Url = StripFile(clipUrl); }
        } else {
            Debug.Log("[_SP_] Starting clip load from URL " + clipUrl);
            clipLoader = new WWW(clipUrl);
        }
    }

    /// <summary>
    /// Ignored when no run is active. Records the finish time, releases the loaders and the
    /// decoder, and detaches the clip from the sources; Clip and DataIsReady keep their values
    /// until the next StartProcessing.
    /// </summary>
    public void StopProcessing() {
        if (!Ui.OperationInProgress) { return; }
        Debug.Log("[_SP_] Finished sound processing");
        processingFinishTime = Time.realtimeSinceStartup;
        postProcessing = false;
        readTime = 0;
        clipLoader = null;
        if (bassDecoder != null) { bassDecoder.Dispose(); }
        bassDecoder = null;
        iTunesExporter = null;
        embeddedClipLoader = null;
        foreach (var source in sources) {
            source.clip = null;
        }
        activeSources = 0;
        Ui.OperationInProgress = false;
    }
}
