/*
 * Bindable UI data for one track entry, each value held in a Property<T> so views can observe it.
 * Constructors chain downward: the private one stores the path and derives the file name and
 * title, the settings constructor adds star calculation and change subscriptions, and the ITrack
 * constructor then copies track metadata and best results over the derived defaults. Star counts
 * and best difficulty are derived state, recomputed by UpdateStars whenever a best-result property
 * changes.
 */
using System.IO;
using EZData;

namespace Ui
{
	public class File : Context, ITrack
	{
		private IStarsSettings _starsSettings;

		/// <summary>
		/// Runs after the chained constructors, so the result subscriptions already exist and the
		/// track's Title replaces the one derived from the file name.
		/// </summary>
		public File(ITrack track, IStarsSettings starsSettings) : this(track.FullPath, starsSettings)
		{
			Artist = track.Artist;
			Title = track.Title;
			BestNormalResult = track.BestNormalResult;
			BestHardcoreResult = track.BestHardcoreResult;
			BestInsaneResult = track.BestInsaneResult;
		}

		public File(string f, IStarsSettings starsSettings) : this(f)
		{
			_starsSettings = starsSettings;
			// Computed once up front so the counts are right even if no result ever changes.
			UpdateStars();

			BestNormalResultProperty.OnChange += UpdateStars;
			BestHardcoreResultProperty.OnChange += UpdateStars;
			BestInsaneResultProperty.OnChange += UpdateStars;
		}

		/// <summary>
		/// Embedded and file markers are stripped before Path is applied, so FileName and Title
		/// come from the plain path while FullPath keeps the original string.
		/// </summary>
		private File(string f)
		{
			FullPath = f;
			var relativePath = f;
			relativePath = global::SoundProcessor.StripEmbedded(relativePath);
			relativePath = global::SoundProcessor.StripFile(relativePath);

			FileName = Path.GetFileName(relativePath);
			Title = Path.GetFileNameWithoutExtension(FileName);
		}

		public Property<string> FullPathProperty { get; } = new Property<string>();
		public string FullPath
		{
			get => FullPathProperty.GetValue();
			set => FullPathProperty.SetValue(value);
		}

		public Property<string> FileNameProperty { get; } = new Property<string>();
		public string FileName
		{
			get => FileNameProperty.GetValue();
			set => FileNameProperty.SetValue(value);
		}

		public Property<string> ArtistProperty { get; } = new Property<string>();
		public string Artist
		{
			get => ArtistProperty.GetValue();
			set => ArtistProperty.SetValue(value);
		}

		public Property<string> TitleProperty { get; } = new Property<string>();
		public string Title
		{
			get => TitleProperty.GetValue();
			set => TitleProperty.SetValue(value);
		}

		public Property<int> FileSizeProperty { get; } = new Property<int>();
		public int FileSize
		{
			get => FileSizeProperty.GetValue();
			set => FileSizeProperty.SetValue(value);
		}

		public Property<bool> IsDirectoryProperty { get; } = new Property<bool>();
		public bool IsDirectory
		{
			get => IsDirectoryProperty.GetValue();
			set => IsDirectoryProperty.SetValue(value);
		}

		public Property<float> BestNormalResultProperty { get; } = new Property<float>();
		public float BestNormalResult
		{
			get => BestNormalResultProperty.GetValue();
			set => BestNormalResultProperty.SetValue(value);
		}

		public Property<int> NormalStarsCountProperty { get; } = new Property<int>();
		public int NormalStarsCount
		{
			get => NormalStarsCountProperty.GetValue();
			set => NormalStarsCountProperty.SetValue(value);
		}

		public Property<float> BestHardcoreResultProperty { get; } = new Property<float>();
		public float BestHardcoreResult
		{
			get => BestHardcoreResultProperty.GetValue();
			set => BestHardcoreResultProperty.SetValue(value);
		}

		public Property<int> HardcoreStarsCountProperty { get; } = new Property<int>();
		public int HardcoreStarsCount
		{
			get => HardcoreStarsCountProperty.GetValue();
			set => HardcoreStarsCountProperty.SetValue(value);
		}

		public Property<float> BestInsaneResultProperty { get; } = new Property<float>();
		public float BestInsaneResult
		{
			get => BestInsaneResultProperty.GetValue();
			set => BestInsaneResultProperty.SetValue(value);
		}

		public Property<int> InsaneStarsCountProperty { get; } = new Property<int>();
		public int InsaneStarsCount
		{
			get => InsaneStarsCountProperty.GetValue();
			set => InsaneStarsCountProperty.SetValue(value);
		}

		public Property<int> BestDifficultyProperty { get; } = new Property<int>();
		/// <summary>
		/// Stored as an int in the property and cast back to the enum on read.
		/// </summary>
		public Difficulty BestDifficulty
		{
			get => (Difficulty)BestDifficultyProperty.GetValue();
			set => BestDifficultyProperty.SetValue((int)value);
		}

		/// <summary>
		/// Picks the hardest difficulty with at least one star; for example 0 insane stars and 2
		/// hardcore stars give Hardcore, and no stars anywhere give Unknown.
		/// </summary>
		private void UpdateStars()
		{
			// Without settings no counts can be derived, so the star and difficulty properties are
			// left as they are.
			if (_starsSettings == null) return;

			NormalStarsCount = _starsSettings.GetStarsCount(BestNormalResult);
			HardcoreStarsCount = _starsSettings.GetStarsCount(BestHardcoreResult);
			InsaneStarsCount = _starsSettings.GetStarsCount(BestInsaneResult);
			if (InsaneStarsCount > 0)
				BestDifficulty = Difficulty.Insane;
			else
				if (HardcoreStarsCount > 0)
					BestDifficulty = Difficulty.Hardcore;
				else
					if (NormalStarsCount > 0)
						BestDifficulty = Difficulty.Normal;
					else
						BestDifficulty = Difficulty.Unknown;
		}

		/// <summary>
		/// Copies path, name, artist and title only; best results, star counts and BestDifficulty
		/// stay unchanged.
		/// </summary>
		public void CopyMetaDataFrom(File f)
		{
			FullPath = f.FullPath;
			FileName = f.FileName;
			Artist = f.Artist;
			Title = f.Title;
		}
	}
}
