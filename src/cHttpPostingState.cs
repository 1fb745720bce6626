/*
 * Bundles the web request, prebuilt header and boundary bytes, source file stream, write buffer
 * length and target URI into one object, so they can be passed together as posting state.
 */
using System;
using System.Net;
using System.IO;

namespace nsLanneVel
{
	internal sealed class cHttpPostingState : cPostingStateBase
	{
		internal HttpWebRequest mWebrequest;
		internal byte[]  	maPostHeaderBytes;
		internal byte[]		maBoundaryBytes;
		internal FileStream	mFileStream;
		internal int		miWriteBufferLen = 4096;
		internal Uri mUri;

		internal cHttpPostingState(HttpWebRequest webrequest,
			byte[] postHeaderBytes, byte[] boundaryBytes, FileStream fileStream,
			int writeBufferLen, Uri uri)
		{
			mWebrequest = webrequest;
			maPostHeaderBytes = postHeaderBytes;
			maBoundaryBytes = boundaryBytes;
			mFileStream = fileStream;
			miWriteBufferLen = writeBufferLen;
			mUri = uri;
		}

	}
}
