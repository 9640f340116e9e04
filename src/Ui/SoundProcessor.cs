/*
 * Holds the state of an audio analysis for the UI as bindable values: whether an operation is
 * running, track length, BPM, processing time, position, progress, a ready flag and an error
 * message. It also holds a SoundSnapshot of frequency bands. Each value sits in an EZData Property
 * behind a plain accessor. This class computes none of them; its callers write each value.
 */
using EZData;
using System;


namespace Ui {
  public class SoundProcessor : Context {
    private readonly Property<bool> _privateOperationInProgressProperty = new Property<bool> ();
    private readonly Property<float> _privateTrackLengthProperty = new Property<float> ();
    /// <summary>
    /// Bpm is the only integer value; the other numbers are floats.
    /// </summary>
    private readonly Property<int> _privateBpmProperty = new Property<int> ();
    private readonly Property<float> _privateProcessingTimeProperty = new Property<float> ();
    private readonly Property<float> _privateCurrentPositionProperty = new Property<float> ();
    private readonly Property<float> _privateProgressProperty = new Property<float> ();
    /// <summary>
    /// DataIsReady, OperationInProgress and ErrorMessage are independent of each other; setting one
    /// here never clears another.
    /// </summary>
    private readonly Property<bool> _privateDataIsReadyProperty = new Property<bool> ();
    private readonly Property<string> _privateErrorMessageProperty = new Property<string> ();
    /// <summary>
    /// The snapshot is created once here. Its setter is private and is used nowhere else in the
    /// class, so bindings to its Bands keep pointing at the same object.
    /// </summary>
    public SoundProcessor() {
      SoundSnapshot = new SoundSnapshot ();
    }

    /// <summary>
    /// Like every ...Property getter here, this returns the backing Property object so the UI can
    /// bind to it directly.
    /// </summary>
    public Property<bool> OperationInProgressProperty {
      get {
        return _privateOperationInProgressProperty;
      }
    }

    public bool OperationInProgress {
      get {
        return OperationInProgressProperty.GetValue ();
      }
      set {
        OperationInProgressProperty.SetValue (value);
      }
    }

    public Property<float> TrackLengthProperty {
      get {
        return _privateTrackLengthProperty;
      }
    }

    public float TrackLength {
      get {
        return TrackLengthProperty.GetValue ();
      }
      set {
        TrackLengthProperty.SetValue (value);
      }
    }

    public Property<int> BpmProperty {
      get {
        return _privateBpmProperty;
      }
    }

    public int Bpm {
      get {
        return BpmProperty.GetValue ();
      }
      set {
        BpmProperty.SetValue (value);
      }
    }

    public Property<float> ProcessingTimeProperty {
      get {
        return _privateProcessingTimeProperty;
      }
    }

    public float ProcessingTime {
      get {
        return ProcessingTimeProperty.GetValue ();
      }
      set {
        ProcessingTimeProperty.SetValue (value);
      }
    }

    public Property<float> CurrentPositionProperty {
      get {
        return _privateCurrentPositionProperty;
      }
    }

    public float CurrentPosition {
      get {
        return CurrentPositionProperty.GetValue ();
      }
      set {
        CurrentPositionProperty.SetValue (value);
      }
    }

    public Property<float> ProgressProperty {
      get {
        return _privateProgressProperty;
      }
    }

    public float Progress {
      get {
        return ProgressProperty.GetValue ();
      }
      set {
        ProgressProperty.SetValue (value);
      }
    }

    public Property<bool> DataIsReadyProperty {
      get {
        return _privateDataIsReadyProperty;
      }
    }

    public bool DataIsReady {
      get {
        return DataIsReadyProperty.GetValue ();
      }
      set {
        DataIsReadyProperty.SetValue (value);
      }
    }

    public Property<string> ErrorMessageProperty {
      get {
        return _privateErrorMessageProperty;
      }
    }

    public string ErrorMessage {
      get {
        return ErrorMessageProperty.GetValue ();
      }
      set {
        ErrorMessageProperty.SetValue (value);
      }
    }

    /// <summary>
    /// Owned by this instance; size its band list with SoundSnapshot.SetBandsCount.
    /// </summary>
    public SoundSnapshot SoundSnapshot {
      get;
      private set;
    }
  }
}
