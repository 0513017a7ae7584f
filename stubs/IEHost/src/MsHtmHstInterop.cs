// Stand-in for the MsHtmHstInterop interop assembly: the MSHTML host interfaces and structs as
// IEForm implements and receives them (only the members it uses). Nothing here calls MSHTML.
using System;
using System.Runtime.InteropServices;

namespace MsHtmHstInterop
{
	public struct _DOCHOSTUIINFO
	{
		public uint dwFlags;
	}

	public struct tagMSG
	{
		public uint message;
		public uint wParam;
	}

	public struct tagRECT
	{
	}

	public struct tagPOINT
	{
	}

	public interface IDataObject
	{
	}

	public interface IDropTarget
	{
	}

	public interface IOleInPlaceActiveObject
	{
	}

	public interface IOleCommandTarget
	{
	}

	public interface IOleInPlaceFrame
	{
	}

	public interface IOleInPlaceUIWindow
	{
	}

	public interface IDocHostUIHandler
	{
		void EnableModeless(Int32 fEnable);
		void FilterDataObject(IDataObject pDO, out IDataObject ppDORet);
		void GetDropTarget(IDropTarget pDropTarget, out IDropTarget ppDropTarget);
		void GetExternal(out object ppDispatch);
		void GetHostInfo(ref _DOCHOSTUIINFO pInfo);
		void GetOptionKeyPath(out string pchKey, uint dw);
		void HideUI();
		void OnDocWindowActivate(Int32 fActivate);
		void OnFrameWindowActivate(Int32 fActivate);
		void ResizeBorder(ref tagRECT prcBorder, IOleInPlaceUIWindow pUIWindow, Int32 fRameWindow);
		void ShowContextMenu(uint dwID, ref tagPOINT ppt, [MarshalAs(UnmanagedType.IUnknown)] object pcmdtReserved, [MarshalAs(UnmanagedType.IDispatch)] object pdispReserved);
		void ShowUI(uint dwID, IOleInPlaceActiveObject pActiveObject, IOleCommandTarget pCommandTarget, IOleInPlaceFrame pFrame, IOleInPlaceUIWindow pDoc);
		void TranslateAccelerator(ref tagMSG lpmsg, ref Guid pguidCmdGroup, uint nCmdID);
		void TranslateUrl(uint dwTranslate, ref ushort pchURLIn, IntPtr ppchURLOut);
		void UpdateUI();
	}

	public interface ICustomDoc
	{
		void SetUIHandler(IDocHostUIHandler pUIHandler);
	}
}
