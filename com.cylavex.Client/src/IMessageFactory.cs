using System.Runtime.InteropServices;

namespace com.cylavex.Client
{
	/// <summary>
	/// MessageFactory
	/// 
	/// I create the requests and the responses
	/// The Open method is used to tell the factory where a given request is stored      
	/// The CreatePayInit method creates an xml request that is used to initiate a Pay procedure
	/// The VerifyPayConfirm method verifies the confirming xml response
	/// The CreatePayComplete method transforms an permission confirming response into 
	/// a new request that is used to create a saved capturing or a capture for the Pay procedure	   
	/// </summary>
	[GuidAttribute("112DE4CC-BD9E-4347-9241-F78D8D4AA278"),
	 InterfaceType(ComInterfaceType.InterfaceIsDual)]	
	public interface IMessageFactory
	{
		/// <summary>
		/// fully qualified path to the working directory 
		/// ending with a directory separator
		/// determines where to load and to store the xml messages
		/// </summary>
		/// <param name="path">fully qualified path to working directory</param>
		void Open(string path);
		/// <summary>
		/// creates the init request
		/// </summary>
		/// <returns>
		/// MessageObject containing the request
		/// </returns>
		MessageObject CreatePayInit();
		/// <summary>
		/// verifies the permission confirming response 
		/// (PayConfirm request signed by Cylavex)
		/// </summary>
		/// <param name="data">
		/// string containing the response as base64
		/// </param>
		/// <param name="signature">
		/// string containg the authentification signature
		/// </param>
		/// <returns>
		/// a MessageObject containing the PayConfirm message
		/// </returns>
		MessageObject VerifyPayConfirm(string data, string signature);
		/// <summary>
		/// creates a request depending on the previous 
		/// PayConfirm response
		/// </summary>
		/// <param name="id">
		/// the ID from the response
		/// </param>
		/// <param name="token">
		/// the Token from the response
		/// </param>
		/// <returns>
		/// a MessageObject containing the request to either
		/// perform a CAPTURE or a creation of SAVEDCAPTURE
		/// </returns>
		MessageObject CreatePayComplete(string id, string token);
		/// <summary>
		/// creates a request depending on the previous 
		/// PayConfirm response
		/// </summary>
		/// <param name="id">
		/// the ID from the response
		/// </param>		
		/// <returns>
		/// a MessageObject containing the request to either
		/// perform a CAPTURE or a creation of SAVEDCAPTURE
		/// </returns>
		MessageObject CreatePayComplete(string id);

        /// <summary>
        /// creates a request depending on the given msgType
        /// </summary>
        /// <param name="msgType">
        /// the msgType from the user
        /// </param>		
        /// <returns>
        /// a MessageObject containing the request
        /// </returns>
        MessageObject CreateRequest(string msgType);
	}
}
