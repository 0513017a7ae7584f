/*
 * Holds a single compile-time XML string describing a media profile: a mediaProfile root wrapping
 * one profile element with two streamconfig entries.
 */
namespace MediaLib
{
    public class WMConstants
    {
		/// <summary>
		/// The adjacent literals join into one line. The two streamconfig elements carry stream
		/// numbers 1 and 2 with bitrates 32048 and 340000, together 372048. The second also has
		/// source and target rectangles of 512 by 288 and two dataunitextension entries. Every
		/// value is plain attribute text, so changing the profile means editing these literals and
		/// keeping the escaped quotes balanced.
		/// </summary>
		public const string defaultMediaProfile = "<mediaProfile>        " + 
		"<profile version=\"589824\" storageformat=\"1\" name=\"\" description=\"\"> " + 
		"<streamconfig majortype=\"{73647561-0000-0010-8000-00AA00389B71}\" " + 
		"streamnumber=\"1\" streamname=\"audio 1\" inputname=\"0\" bitrate=\"32048\" " + 
		"bufferwindow=\"1579\" reliabletransport=\"0\" decodercomplexity=\"\" " + 
		"rfc1766langid=\"en-us\" > " + 
		"<wmmediatype subtype=\"{00000161-0000-0010-8000-00AA00389B71}\"  " + 
		"bfixedsizesamples=\"1\" btemporalcompression=\"0\" lsamplesize=\"744\"> " + 
		"<waveformatex wFormatTag=\"353\" nChannels=\"1\" nSamplesPerSec=\"44100\" " + 
		"nAvgBytesPerSec=\"4006\" nBlockAlign=\"744\" wBitsPerSample=\"16\" " + 
		"codecdata=\"008800000F0000000000\"/> " + 
		"</wmmediatype></streamconfig>" + 
		"<streamconfig majortype=\"{73646976-0000-0010-8000-00AA00389B71}\" " + 
		"streamnumber=\"2\" streamname=\"video 2\" inputname=\"1\" bitrate=\"340000\" " + 
		"bufferwindow=\"3000\" reliabletransport=\"0\" decodercomplexity=\"\" " + 
		"rfc1766langid=\"en-us\" > " + 
		"<videomediaprops maxkeyframespacing=\"0\" quality=\"0\"/> " + 
		"<wmmediatype subtype=\"{31435657-0000-0010-8000-00AA00389B71}\"  " + 
		"bfixedsizesamples=\"0\" btemporalcompression=\"1\" lsamplesize=\"0\"> " + 
		"<videoinfoheader dwbitrate=\"340000\" dwbiterrorrate=\"0\" avgtimeperframe=\"400000\"> " + 
		"<rcsource left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/> " + 
		"<rctarget left=\"0\" top=\"0\" right=\"512\" bottom=\"288\"/> " + 
		"<bitmapinfoheader biwidth=\"512\" biheight=\"288\" biplanes=\"1\" bibitcount=\"24\" " + 
		"bicompression=\"WVC1\" bisizeimage=\"0\" bixpelspermeter=\"0\" biypelspermeter=\"0\" " + 
		"biclrused=\"0\" biclrimportant=\"0\" codecdata=\"250000010FCB8A0FF08F88800000010E1AE43FC23C40\" /> " + 
		"</videoinfoheader></wmmediatype>" + 
		"<dataunitextension extensionsystemid=\"{1B1EE554-F9EA-4BC8-821A-376B74E4C4B8}\"  " + 
		"extensiondatasize=\"2\" extensionsysteminfo=\"\"/> " + 
		"<dataunitextension extensionsystemid=\"{C6BD9450-867F-4907-83A3-C77921B733AD}\"  " + 
		"extensiondatasize=\"2\" extensionsysteminfo=\"\"/> " + 
		"</streamconfig></profile> " + 
		"</mediaProfile>";

    }
}
