// Stub: a managed replacement for the WindowsMediaLib interop library, which wraps the Windows
// Media Format SDK (wmvcore.dll) that cannot load here. Nothing in the project encodes or decodes
// media: every call works on the ASF container, so these classes do that work themselves, written
// from the ASF container format and the callers. Interfaces and enums hold only the members that
// the project calls; every method returns an HRESULT.
using System;
using System.Runtime.InteropServices;
using System.Text;
using DirectShowLib;

namespace WindowsMediaLib
{
    public enum Rights
    {
        Playback = 0x1
    }

    public enum Status
    {
        Opened = 1
    }

    public enum AttrDataType
    {
        DWORD = 0,
        BOOL = 3
    }

    public enum CodecInfoType
    {
        Audio = 0,
        Video = 1,
        InfoUnknown = -1
    }

    public enum NetProtocol
    {
        HTTP = 0
    }

    [Flags]
    public enum WriteFlags
    {
        None = 0,
        CleanPoint = 1,
        Discontinuity = 2
    }

    public enum StreamSelection
    {
    }

    public interface INSSBuffer
    {
        int GetLength(out int pdwLength);
        int SetLength(int dwLength);
        int GetMaxLength(out int pdwLength);
        int GetBuffer(out IntPtr ppdwBuffer);
        int GetBufferAndLength(out IntPtr ppdwBuffer, out int pdwLength);
    }

    public interface IWMInputMediaProps
    {
    }

    public interface IWMOutputMediaProps
    {
    }

    public interface IWMStreamConfig
    {
        int GetStreamType(out Guid pguidStreamType);
        int GetStreamNumber(out short pwStreamNum);
    }

    public interface IWMProfile
    {
        int GetStreamCount(out int pcStreams);
        int GetStream(int dwStreamIndex, out IWMStreamConfig ppConfig);
    }

    public interface IWMPacketSize
    {
        int GetMaxPacketSize(out int pdwMaxPacketSize);
        int SetMaxPacketSize(int dwMaxPacketSize);
    }

    public interface IWMProfileManager
    {
        int LoadProfileByData(string pwszProfile, out IWMProfile ppProfile);
        /// <summary>
        /// A null buffer asks for the length (in characters, with the terminating null).
        /// </summary>
        int SaveProfile(IWMProfile pIWMProfile, char[] pwszProfile, ref int pdwLength);
    }

    public interface IWMHeaderInfo
    {
        int SetAttribute(short wStreamNum, string pszName, AttrDataType Type, IntPtr pValue, short cbLength);
    }

    public interface IWMHeaderInfo3 : IWMHeaderInfo
    {
        int GetCodecInfoCount(out int pcCodecInfos);
        /// <summary>
        /// Null buffers ask for the lengths (characters with the terminating null, and bytes).
        /// </summary>
        int GetCodecInfo(int wIndex, ref short pcchName, char[] pwszName, ref short pcchDescription, char[] pwszDescription, ref CodecInfoType pCodecType, ref short pcbCodecInfo, byte[] pbCodecInfo);
        int AddCodecInfo(string pwszName, string pwszDescription, CodecInfoType codecType, short cbCodecInfo, IntPtr pbCodecInfo);
    }

    public interface IWMStatusCallback
    {
        int OnStatus(Status iStatus, int hr, AttrDataType dwType, byte[] pValue, IntPtr pvContext);
    }

    public interface IWMReaderCallback : IWMStatusCallback
    {
        int OnSample(int dwOutputNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, INSSBuffer pSample, IntPtr pvContext);
    }

    public interface IWMReaderCallbackAdvanced
    {
        int OnStreamSample(short wStreamNum, long cnsSampleTime, long cnsSampleDuration, int dwFlags, INSSBuffer pSample, IntPtr pvContext);
        int OnTime(long cnsCurrentTime, IntPtr pvContext);
        int OnStreamSelection(short wStreamCount, short[] pStreamNumbers, StreamSelection[] pSelections, IntPtr pvContext);
        int OnOutputPropsChanged(int dwOutputNum, AMMediaType pMediaType, IntPtr pvContext);
        int AllocateForStream(short wStreamNum, int cbBuffer, out INSSBuffer ppBuffer, IntPtr pvContext);
        int AllocateForOutput(int dwOutputNum, int cbBuffer, out INSSBuffer ppBuffer, IntPtr pvContext);
    }

    public interface IWMReader
    {
        int Open(string pwszURL, IWMReaderCallback pCallback, IntPtr pvContext);
        int Start(long cnsStart, long cnsDuration, float fRate, IntPtr pvContext);
    }

    public interface IWMReaderAdvanced
    {
        int SetManualStreamSelection(bool fSelection);
        int SetReceiveStreamSamples(short wStreamNum, bool fReceiveStreamSamples);
    }

    public interface IWMReaderAdvanced2 : IWMReaderAdvanced
    {
        int OpenStream(UCOMIStream pStream, IWMReaderCallback pCallback, IntPtr pvContext);
    }

    public interface IWMSyncReader
    {
        int OpenStream(UCOMIStream pStream);
        int Close();
        int GetOutputCount(out int pcOutputs);
        int GetOutputProps(int dwOutputNum, out IWMOutputMediaProps ppOutput);
        int SetOutputSetting(int dwOutputNum, string pszName, AttrDataType Type, byte[] pValue, short cbLength);
        int SetReadStreamSamples(short wStreamNum, bool fCompressed);
        int GetNextSample(short wStreamNum, out INSSBuffer ppSample, out long pcnsSampleTime, out long pcnsDuration, out int pdwFlags, out int pdwOutputNum, out short pwStreamNum);
    }

    public interface IWMWriterSink
    {
        int OnHeader(INSSBuffer pHeader);
        int IsRealTime(out bool pfRealTime);
        int AllocateDataUnit(int cbDataUnit, out INSSBuffer ppDataUnit);
        int OnDataUnit(INSSBuffer pDataUnit);
        int OnEndWriting();
    }

    public interface IWMWriterNetworkSink : IWMWriterSink
    {
        int SetMaximumClients(int dwMaxClients);
        int SetNetworkProtocol(NetProtocol protocol);
        int GetHostURL(StringBuilder pwszURL, ref int pcchURL);
        int Open(ref int pdwPortNum);
        int Disconnect();
        int Close();
    }

    public interface IWMWriter
    {
        int SetProfile(IWMProfile pProfile);
        int GetInputCount(out int pcInputs);
        int SetInputProps(int dwInputNum, IWMInputMediaProps pInput);
        int BeginWriting();
        int AllocateSample(int dwSampleSize, out INSSBuffer ppSample);
        int Flush();
    }

    public interface IWMWriterAdvanced
    {
        int AddSink(IWMWriterSink pSink);
        int WriteStreamSample(short wStreamNum, long cnsSampleTime, int msSampleSendTime, long cnsSampleDuration, WriteFlags dwFlags, INSSBuffer pSample);
    }
}
