using System;
using UnityEngine;
using System.IO;

public class BassAudioDecoder : IDisposable
{
	/// <summary>
	/// BassAudioDecoder constructor
	/// </summary>
	/// <param name="sourceUrl">Url of the complete file that will be decoded.</param>
	/// <param name="destinationUrl">Path of the wav file that will be written.</param>
	/// <param name="bufferSize">Size of the buffer to use during the process of decoding</param>
	/// <param name="bitsPerSample">Bits per sample of the written wav file.</param>
	public BassAudioDecoder(string sourceUrl, string destinationUrl, int bufferSize, int bitsPerSample)
	{
		SourceUrl = sourceUrl;
		DestinationUrl = destinationUrl;

		_bitsPerSample = bitsPerSample;

		IsFinished = false;
		Error = false;

		if (CreateStream(sourceUrl))
		{
			_buffer = new float[bufferSize];
			_stream = new FileStream(destinationUrl, FileMode.Create);
			_writer = new BinaryWriter(_stream);

			WriteWavHeader();
		}
		else
		{
			Error = true;
			IsFinished = true;
		}
	}

	/// <summary>
	/// Source url of the decoding process.
	/// </summary>
	public string SourceUrl { get; private set; }

	/// <summary>
	/// Destination url of the decoding process.
	/// </summary>
	public string DestinationUrl { get; private set; }

	/// <summary>
	/// Writes the required wav header to the top of the target file.
	/// </summary>
	private void WriteWavHeader()
	{
		if (_writer == null)
		{
			return;
		}

		var subchunk2Size = (int)(_bitsPerSample * _totalSamples / 8);
		var chunkSize = 36 + subchunk2Size;
		
		_writer.Write('R');
		_writer.Write('I');
		_writer.Write('F');
		_writer.Write('F');
		_writer.Write(chunkSize);
		_writer.Write('W');
		_writer.Write('A');
		_writer.Write('V');
		_writer.Write('E');
		_writer.Write('f');
		_writer.Write('m');
		_writer.Write('t');
		_writer.Write(' ');
		_writer.Write(16);
		_writer.Write((ushort)1);
		_writer.Write(_channels);
		_writer.Write((uint)_sampleRate);
		_writer.Write((uint)(_channels * _sampleRate * _bitsPerSample / 8));
		_writer.Write((ushort)(_channels * _bitsPerSample / 8));
		_writer.Write((ushort)_bitsPerSample);
		_writer.Write('d');
		_writer.Write('a');
		_writer.Write('t');
		_writer.Write('a');
		_writer.Write(subchunk2Size);
	}

	/// <summary>
	/// Writes the given buffer contents to the target file in wav format.
	/// </summary>
	private void WriteWavData(float[] buffer, int samplesCount)
	{
		if (_writer == null)
		{
			return;
		}

		for (var bufferIdx = 0; bufferIdx < samplesCount; bufferIdx++)
		{
			if (_bitsPerSample == 8)
			{
				var calc = (int)(_buffer[bufferIdx] * sbyte.MaxValue);
				var val = (byte)(Mathf.Clamp(calc, -sbyte.MaxValue, sbyte.MaxValue) + 128);
				_writer.Write(val);
			}
			else if (_bitsPerSample == 16)
			{
				var calc = (int)(_buffer[bufferIdx] * Int16.MaxValue);
				var val = (Int16)Mathf.Clamp(calc, -Int16.MaxValue, Int16.MaxValue);
				_writer.Write(val);
			}
			else if (_bitsPerSample == 32)
			{
				long calc64 = (long)(_buffer[bufferIdx] * int.MaxValue);

				if (calc64 < -int.MaxValue)
				{
					calc64 = -int.MaxValue;
				}

				if (calc64 > int.MaxValue)
				{
					calc64 = int.MaxValue;
				}

				var calc = (int)calc64;
				_writer.Write(calc);
			}
		}
	}

	/// <summary>
	/// Stops and frees the bass channel and all its associated resources.
	/// </summary>
	private void Cleanup()
	{
		if (_decodingChannel != 0)
		{
			Bass.BASS_ChannelStop(_decodingChannel);
			Bass.BASS_StreamFree(_decodingChannel);
			_decodingChannel = 0;
			_totalSamples = 0;
			_samplesRead = 0;
		}

		if (_stream != null)
		{
			_stream.Flush();
			_stream.Close();
			_stream = null;
		}

		if (_writer != null)
		{
			_writer = null;
		}

		if (_buffer != null)
		{
			_buffer = null;
		}
	}

	/// <summary>
	/// Creates a BASS channel stream from the given url.
	/// </summary>
	private bool CreateStream(string url)
	{
		//Decode at full quality
		_sampleRate = AudioSettings.outputSampleRate;

		Debug.Log("Creating BASS stream: " + url);

		_decodingChannel = Bass.BASS_StreamCreateURL(url, 0, 
			Bass.BASSFlag.BASS_SAMPLE_FLOAT | Bass.BASSFlag.BASS_STREAM_DECODE, null, IntPtr.Zero);

		if (_decodingChannel == 0)
		{
			Debug.Log("Falling back to file stream: " + url);
			
			// try file
			_decodingChannel = Bass.BASS_StreamCreateFile(false, url, 0, 0, 
				Bass.BASSFlag.BASS_SAMPLE_FLOAT | Bass.BASSFlag.BASS_STREAM_PRESCAN | Bass.BASSFlag.BASS_STREAM_DECODE);
		}
		
		Debug.Log("Created BASS channel: " + _decodingChannel + "/" + (_decodingChannel == 0 ? ", error: " + Bass.BassError : string.Empty));
		
		if (_decodingChannel == 0)
		{
			return false;
		}

		var bInfo = new Bass.ChannelInfo();
		Bass.BASS_ChannelGetInfo(_decodingChannel, ref bInfo);

		//Length is in bytes: one float sample -> 4 bytes
		_totalSamples = Bass.BASS_ChannelGetLength(_decodingChannel, Bass.BASSMode.BASS_POS_BYTES) / 4;
		_channels = (ushort)bInfo.channels;
		_sampleRate = bInfo.sampleRate;
		
		Debug.Log("Channel info: " + bInfo.sampleRate + " / " + bInfo.channels + " / " + _totalSamples);

		// Play the stream (continue decoding).
		Bass.BASS_ChannelPlay(_decodingChannel, flush: true);

		return true;
	}

	public void Dispose()
	{
		Cleanup();
	}

	/// <summary>
	/// Updates the decoding process.
	/// </summary>
	public void Update()
	{
		if (IsFinished || _decodingChannel == 0)
		{
			return;
		}

		// decode a block of sample data.
		int l = Bass.BASS_ChannelGetData(_decodingChannel, _buffer, _buffer.Length * sizeof(float));
		if (l < 0)
		{
			Error = (Bass.BassError != Bass.BASSError.BASS_ERROR_ENDED);
			Cleanup();
			Debug.Log("Finished decoding from " + SourceUrl + " to " + DestinationUrl);
			IsFinished = true;
		}
		else
		{
			_samplesRead += l / sizeof(float);
			WriteWavData(_buffer, l / sizeof(float));
		}
	}

	public bool Error { get; private set; }

	public bool IsFinished { get; private set; }

	private float[] _buffer;
	private int _decodingChannel = 0;

	/// <summary>
	/// Total amount of samples that are contained in the decoded file.
	/// </summary>
	private long _totalSamples = 0;

	/// <summary>
	/// Samples read from the stream and written to output file.
	/// </summary>
	private long _samplesRead = 0;

	private Stream _stream = null;
	private BinaryWriter _writer = null;

	private int _bitsPerSample;
	private ushort _channels;
	private int _sampleRate;

	/// <summary>
	/// Amount of the file decoded until now. Ranges from 0.0 to 1.0.
	/// </summary>
	public float Progress { get { return IsFinished ? 1.0f : (float)_samplesRead / _totalSamples; } }
}
