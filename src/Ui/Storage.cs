/*
 * Browses a directory tree and reports which file was chosen. Selecting an entry in Files opens it
 * through MoveTo when it is a directory; otherwise it is stored in NewFile, which the
 * constructor's handler mirrors into HasNewFile. Root must be set before RefreshFilesList runs,
 * and a listing failure sends the browser back to Root.
 */
using EZData;
using System;
using System.IO;

namespace Ui {
  public class Storage : Context {
    private IStarsSettings _starsSettings;
    private readonly Collection<File> _privateFiles = new Collection<File> (false);
    private readonly Property<string> _privateCurrentPathProperty = new Property<string> ();
    private readonly Property<bool> _privateCanMoveUpProperty = new Property<bool> ();
    private readonly Property<bool> _privateEnabledProperty = new Property<bool> ();
    public readonly VariableContext<File> NewFileEzVariableContext = new VariableContext<File>(null);
    private readonly Property<bool> _privateHasNewFileProperty = new Property<bool> ();
    public Storage(IStarsSettings starsSettings) {
      _starsSettings = starsSettings;
      Files.OnSelectionChange += OnFileActivated;
      // Every NewFile change recomputes HasNewFile, so that flag does not need to be set by hand.
      NewFileEzVariableContext.OnChange += () => { HasNewFile = NewFile != null; };
    }

    public Collection<File> Files {
      get {
        return _privateFiles;
      }
    }

    /// <summary>
    /// A plain auto-property, not bindable. It limits upward moves and is the fallback path after a
    /// listing error.
    /// </summary>
    public string Root { get; set; }

    public Property<string> CurrentPathProperty {
      get {
        return _privateCurrentPathProperty;
      }
    }

    public string CurrentPath {
      get {
        return CurrentPathProperty.GetValue ();
      }
      set {
        CurrentPathProperty.SetValue (value);
      }
    }

    public Property<bool> CanMoveUpProperty {
      get {
        return _privateCanMoveUpProperty;
      }
    }

    public bool CanMoveUp {
      get {
        return CanMoveUpProperty.GetValue ();
      }
      set {
        CanMoveUpProperty.SetValue (value);
      }
    }

    public Property<bool> EnabledProperty {
      get {
        return _privateEnabledProperty;
      }
    }

    public bool Enabled {
      get {
        return EnabledProperty.GetValue ();
      }
      set {
        EnabledProperty.SetValue (value);
      }
    }

    public File NewFile {
      get {
      return NewFileEzVariableContext.Value;
      }
      set {
      NewFileEzVariableContext.Value = value;
      }
    }

    public Property<bool> HasNewFileProperty {
      get {
        return _privateHasNewFileProperty;
      }
    }

    public bool HasNewFile {
      get {
        return HasNewFileProperty.GetValue ();
      }
      set {
        HasNewFileProperty.SetValue (value);
      }
    }

    void OnFileActivated () {
      // A disabled storage ignores selection changes, so NewFile stays as it was.
      if (!Enabled) {
        return;
      }

      var selectedFile = Files.SelectedItem;
      if (selectedFile == null) {
        return;
      }

      if (selectedFile.IsDirectory) {
        MoveTo (selectedFile.FullPath);
      } else {
        UnityEngine.Debug.Log ("Selecting file " + selectedFile.FullPath);
        NewFile = selectedFile;
      }
    }

    public void MoveUp() {
      if (!CanMoveUp) {
        UnityEngine.Debug.LogWarning("Can't move up from " + CurrentPath);
        return;
      }

      UnityEngine.Debug.Log ("Moving up from " + CurrentPath);
      // Example: "/music/rock" combined with ".." resolves to "/music". NewFile is cleared because
      // it belonged to the folder being left.
      CurrentPath = Path.GetFullPath (Path.Combine (CurrentPath, ".."));
      NewFile = null;
      RefreshFilesList ();
    }

    public void MoveTo(string directory) {
      UnityEngine.Debug.Log ("Moving from " + CurrentPath + " to " + directory);

      CurrentPath = Path.GetFullPath (directory);
      NewFile = null;
      RefreshFilesList ();
    }

    public void RefreshFilesList() {
      UnityEngine.Debug.Log ("Refreshing dir for " + CurrentPath);
      Files.Clear ();
      // Moving up is allowed only while the path is longer than Root and its parent differs from
      // itself. Example: Root "/" and path "/music" give true; at "/" both tests fail.
      CanMoveUp = CurrentPath.Length > Root.Length && Path.GetFullPath (Path.Combine (CurrentPath, "..")) != CurrentPath;

      bool errorOccured = false;
      try {
        // Each listing has its own try block, so a failure to read subdirectories still lets files
        // be listed, and the other way round.
        var dirs = Directory.GetDirectories (CurrentPath);
        foreach (var dir in dirs) {
          // Entries from Directory.GetDirectories already begin with CurrentPath. When that path
          // is absolute they are rooted, so Path.Combine returns them unchanged.
          Files.Add (new File (Path.Combine (CurrentPath, dir), _starsSettings) { IsDirectory = true });
        }
      } catch (System.Exception exc) {
        UnityEngine.Debug.LogWarning ("Failed to get list of subdirectories in " + CurrentPath + "\n" + exc);
        errorOccured = true;
      }
      try {
        var files = Directory.GetFiles (CurrentPath);
        foreach (var file in files) {
          // global::SoundProcessor is the class outside this namespace; its MakeFile result is
          // wrapped in a File.
          Files.Add (new File (global::SoundProcessor.MakeFile (Path.Combine (CurrentPath, file)), _starsSettings));
        }
      } catch (System.Exception exc) {
        UnityEngine.Debug.LogWarning ("Failed to get list of files in " + CurrentPath + "\n" + exc);
        errorOccured = true;
      }

      // MoveTo calls RefreshFilesList again. The Root comparison stops the loop when Root itself
      // cannot be listed.
      if (errorOccured && CurrentPath != Root) {
        UnityEngine.Debug.Log ("CurrentPath was incorrect, moving to root");
        MoveTo (Root);
      }
    }

    public void Select(string fullPath) {
      for (int i = 0; i < Files.Count; ++i) {
        var f = Files.GetItem(i);
        // Directories are skipped and only the first match is selected; if nothing matches, the
        // selection stays as it was.
        if (!f.IsDirectory && f.FullPath == fullPath) {
          Files.SelectItem (i);
          return;
        }
      }
    }
  }
}
