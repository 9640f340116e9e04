/*
 * Streams audio from a URL or a file through the BASS library into a Unity AudioSource, and
 * applies the AudioSource's pitch through a BASS tempo stream. Update runs on the main thread. It
 * starts, restarts or tears down the stream to follow the Url field and the AudioSource's play,
 * loop and pitch state, and tops up a shared sample queue from the tempo stream. OnAudioFilterRead
 * runs on Unity's audio thread and drains that queue into the output buffer. Enqueue, dequeue and
 * clear are done under a lock on the queue. Start must run first, since it reads the DSP buffer
 * size and output sample rate the other methods depend on.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

public class BassStreamingAudioSource : MonoBehaviour
{
    public static int BufferSize = 40000;
    /// <summary>
    /// Url currently loaded or recorded; Update compares it with the public Url field to detect
    /// changes.
    /// </summary>
    private string _url;

    /// <summary>
    /// BASS handle where 0 means no channel, which Cleanup and CreateStream both test for.
    /// </summary>
    private int _decodingChannel;
    /// <summary>
    /// Tempo stream wrapping _decodingChannel; samples are read from this handle, not from the
    /// decoder.
    /// </summary>
    private int _tempoStream;
    /// <summary>
    /// Holds 1024 floats, so each read asks BASS for 4096 bytes.
    /// </summary>
    private float[] _readBuffer = new float[1024];
    /// <summary>
    /// Interleaved float samples in the source's channel layout, shared with the audio thread.
    /// </summary>
    private Queue<float> _samples = new Queue<float>();
    private bool _playing;
    private float _pitch;
    private int _sourceChannelsCount;
    private int _sourceSampleRate;
    private int _outputSampleRate;
    /// <summary>
    /// DSP buffer length; the queue is refilled up to four times this and drained only at two times
    /// this or more.
    /// </summary>
    private int _baseBufferSize;
    private int _samplesFedToUnity;
    /// <summary>
    /// Stream length in bytes, as BASS_POS_BYTES returns it, not in samples.
    /// </summary>
    private long _totalSamples;
    /// <summary>
    /// Bytes read from the tempo stream, divided by _totalSamples to give Time.
    /// </summary>
    private int _samplesRead;

    /// <summary>
    /// Update reacts to changes in Url and overwrites QueueSize and Time every frame.
    /// </summary>
    public string Url;
    public int QueueSize;
    public float Time;

    /// <summary>
    /// Works with no stream open, since each handle is checked against 0 before it is stopped or
    /// freed.
    /// </summary>
    private void Cleanup()
    {
        lock (_samples)
        {
            _samples.Clear();
        }
        _samplesFedToUnity = 0;
        _totalSamples = 0;
        length = 0;

        if (_decodingChannel != 0)
        {
            Bass.BASS_ChannelStop(_decodingChannel);
            Bass.BASS_StreamFree(_decodingChannel);
            _decodingChannel = 0;
        }

        if (_tempoStream != 0)
        {
            Bass.BASS_StreamFree(_tempoStream);
            _tempoStream = 0;
        }

        _playing = false;
    }

    /// <summary>
    /// Opens _url for decoding as float samples, first as a URL and then as a local file prescanned
    /// for an accurate length.
    /// </summary>
    private void CreateStream()
    {
        Debug.Log("Creating BASS stream: " + _url);
        _decodingChannel = Bass.BASS_StreamCreateURL(_url, 0, Bass.BASSFlag.BASS_SAMPLE_FLOAT | Bass.BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);
        if (_decodingChannel == 0)
        {
            Debug.Log("Falling back to file stream: " + _url);
            _decodingChannel = Bass.BASS_StreamCreateFile(false, _url, 0, 0,
                            Bass.BASSFlag.BASS_SAMPLE_FLOAT | Bass.BASSFlag.BASS_STREAM_PRESCAN | Bass.BASSFlag.BASS_STREAM_DECODE);
        }

        // Asks BASS to resample the decoder to Unity's output rate; a failure is only logged.
        var freqSuccess = Bass.BASS_ChannelSetAttribute(_decodingChannel, Bass.BASSAttribute.BASS_ATTRIB_FREQ, _outputSampleRate);
        Debug.Log("BASS_ChannelSetAttribute (BASS_ATTRIB_FREQ): " + freqSuccess);
        if (!freqSuccess)
        {
            Debug.LogWarning(Bass.BassError);
        }

        if (_decodingChannel != 0)
        {
            // The tempo stream is also decode-only, so Update pulls processed samples from it with
            // BASS_ChannelGetData.
            _tempoStream = Bass.BASS_FX_TempoCreate(_decodingChannel, Bass.BASSFlag.BASS_STREAM_DECODE);

            _pitch = audio.pitch;
            UpdatePitch();
        }

        Debug.Log("Created BASS channel: " + _decodingChannel + "/" + _tempoStream + (_decodingChannel == 0 || _tempoStream == 0 ? ", error: " + Bass.BassError : string.Empty));

        if (_decodingChannel != 0 && _tempoStream != 0)
        {
            var info = new Bass.ChannelInfo();
            Bass.BASS_ChannelGetInfo(_decodingChannel, ref info);

            _totalSamples = Bass.BASS_ChannelGetLength(_decodingChannel, Bass.BASSMode.BASS_POS_BYTES);
            length = (float)Bass.BASS_ChannelBytes2Seconds(_decodingChannel, _totalSamples);
            Debug.Log("Channel info: " + info.sampleRate + " / " + info.channels + ", length = " + length + "(" + _totalSamples + ")");

            _sourceChannelsCount = info.channels;
            _sourceSampleRate = info.sampleRate;
            // Called again because _sourceSampleRate only now holds this channel's rate; the
            // earlier call used the previous value, which is 0 on a first stream.
            UpdatePitch();
            _samplesFedToUnity = 0;
            _samplesRead = 0;

            
            
            Bass.BASS_ChannelPlay(_decodingChannel, true);
            audio.Play();

            _playing = true;
        }
    }

    /// <summary>
    /// Leaves data untouched unless the queue holds more samples than data.Length and at least
    /// twice _baseBufferSize.
    /// </summary>
    private void OnAudioFilterRead(float[] data, int channels)
    {
        if (!_playing)
        {
            return;
        }

        lock (_samples)
        {
            if (data.Length >= _samples.Count)
            {
                return;
            }

            if (_samples.Count < _baseBufferSize * 2)
            {
                return;
            }

            // For each output frame, output channels beyond the source's copy the previous output
            // channel, and source channels beyond the output's are dequeued and dropped. For
            // example, mono into stereo takes one sample and writes it twice, while six channels
            // into stereo take six samples and keep the first two.
            for (var i = 0; i < data.Length; i += channels)
            {
                for (var ch = 0; ch < _sourceChannelsCount || ch < channels; ++ch)
                {
                    if (ch >= _sourceChannelsCount)
                    {
                        data[i + ch] = data[i + ch - 1];
                    }
                    else if (ch >= channels)
                    {
                        _samples.Dequeue();
                    }
                    else
                    {
                        data[i + ch] = _samples.Dequeue();
                    }
                }
            }
        }

        // Counts frames, so a 2048-float stereo buffer adds 1024.
        _samplesFedToUnity += data.Length / channels;
    }

    public float length { get; private set; }

    public float time
    {
        // Seconds from frames delivered; for example, 88200 frames at 44100 Hz gives 2.
        get { return (float) _samplesFedToUnity/_outputSampleRate; }
    }

    private void PlayUrl(string url)
    {
        // Set before Cleanup so that Update's Url comparison sees no change afterwards; an empty
        // url leaves everything stopped.
        _url = url;
        
        Cleanup();
        if (!string.IsNullOrEmpty(_url))
        {
            CreateStream();
        }
    }

    private void UpdatePitch()
    {
        // Tempo sample rate is pitch times the source rate; for example, pitch 1.5 on 44100 Hz
        // gives 66150.
        var success = Bass.BASS_ChannelSetAttribute(_tempoStream, Bass.BASSAttribute.BASS_ATTRIB_TEMPO_FREQ, (int)(_pitch * _sourceSampleRate));
        Debug.Log("BASS_ChannelSetAttribute (BASS_ATTRIB_TEMPO_PITCH): " + success); 
    }

    private void Start()
    {
        int bufferCount;
        AudioSettings.GetDSPBufferSize(out _baseBufferSize, out bufferCount);
        _outputSampleRate = AudioSettings.outputSampleRate;

        if (audio.playOnAwake)
        {
            PlayUrl(Url);
        }
    }

    private void Update()
    {
        QueueSize = _samples.Count;
        // Ratio of bytes read to the channel's byte length, and 0 while no length is known.
        Time = _totalSamples == 0 ? 0 : (float)_samplesRead / _totalSamples;

        if (Url != _url)
        {
            Debug.Log("BASS stream url change detected");
            // A new Url restarts the stream only while it is playing; otherwise it is just
            // recorded for the next start.
            if (_playing)
            {
                PlayUrl(Url);
            }
            else
            {
                _url = Url;
            }
        }

        if (audio.isPlaying && !_playing)
        {
            PlayUrl(Url);
        }

        // Only a stop that leaves AudioSource time at 0 tears the stream down.
        if (!audio.isPlaying && _playing && audio.time == 0)
        {
            Cleanup();
        }

        if (_playing)
        {
            if (audio.pitch != _pitch)
            {
                _pitch = audio.pitch;
                UpdatePitch();
            }

            // Reads 1024-float blocks until the queue holds four times _baseBufferSize, for
            // example 4096 samples for a 1024-frame DSP buffer.
            while (_samples.Count < _baseBufferSize * 4)
            {
                var bytes = Bass.BASS_ChannelGetData(_tempoStream, _readBuffer, _readBuffer.Length * 4);
                // A negative result signals an error. End of stream restarts when looping and
                // stops otherwise, and any other error ends this frame's refill.
                if (bytes < 0)
                {
                    var code = Bass.BassError;
                    if (code == Bass.BASSError.BASS_ERROR_ENDED)
                    {
                        if (audio.loop)
                        {
                            Debug.Log("Restarting looping stream");
                            PlayUrl(Url);
                            break;
                        }
                        else
                        {
                            Debug.Log("Stopping ended stream");
                            audio.Stop();
                            Cleanup();
                            break;
                        }
                    }
                    else
                    {
                        break;
                    }
                }

                _samplesRead += bytes;

                // k advances 4 bytes per float, so only floats BASS actually wrote are queued; a
                // short read makes Update return after the last one.
                var k = 0;
                foreach (var value in _readBuffer)
                {
                    if (k >= bytes)
                    {
                        return;
                    }
                    lock (_samples)
                    {
                        _samples.Enqueue(value);
                    }
                    k+= 4;
                }
            }
        }
    }
}
