/*
 * Builds ApplicationException objects tagged with an error code and optional extra data, stored
 * under the "ErrorCode" and "InfoData" keys of the exception's Data dictionary. Each Throw
 * overload returns the exception instead of throwing it, so callers write throw
 * SybedorException.Throw(...). Shorter overloads pass null for infoData, and every path ends in
 * the two helpers, which set both keys.
 */
using System;

namespace Belrovik.Sybedor.Communication
{
	public class SybedorException
	{
		public static System.ApplicationException Throw(string message, string errorCode)
		{
			return Throw(message, errorCode, null);
		}

		public static System.ApplicationException Throw(string message, string errorCode, object infoData)
		{
			System.ApplicationException appExcp = new System.ApplicationException(message);

			SetErrorCode(appExcp, errorCode);
			SetData(appExcp, infoData);
			
			return appExcp;

		}
		
		/// <summary>
		/// Tags the given exception in place and returns that same instance, replacing any earlier
		/// code or data stored on it.
		/// </summary>
		public static System.ApplicationException Throw(System.ApplicationException appExcp, string errorCode)
		{
			return Throw(appExcp, errorCode, null);
		}
		
		public static System.ApplicationException Throw(System.ApplicationException appExcp, string errorCode, object infoData)
		{
			SetErrorCode(appExcp, errorCode);
			SetData(appExcp, infoData);
			
			return appExcp;		
		}
			
		public static System.ApplicationException Throw(string message, System.Exception exc, string errorCode)
		{
			return Throw(message, exc, errorCode, null);
		}
		
		/// <summary>
		/// The given exception becomes the InnerException of the new one.
		/// </summary>
		public static System.ApplicationException Throw(string message, System.Exception exc, string errorCode, object infoData)
		{
			System.ApplicationException appExcp = new System.ApplicationException(message, exc);

			SetErrorCode(appExcp, errorCode);
			SetData(appExcp, infoData);
			
			return appExcp;		

		}
		
		#region Helper Methods
		
		private static void SetErrorCode(System.ApplicationException appExcp, string errorCode)
		{
			try
			{
				appExcp.Data.Add("ErrorCode", errorCode);
			}
			catch(ArgumentException)	//Dictionary already contains entry, so reassign value
			{
				appExcp.Data["ErrorCode"] = errorCode;
			}			
		}
		
		private static void SetData(System.ApplicationException appExcp, object infoData)
		{
			try
			{
				// A null infoData still creates the key, holding null.
				appExcp.Data.Add("InfoData", infoData);
			}
			catch(ArgumentException)	//Dictionary already contains entry, so reassign value
			{
				appExcp.Data["InfoData"] = infoData;
			}
		}
		
		#endregion	

	}
}
