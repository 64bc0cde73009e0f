/*
 * Common contract for a meter link: connect, exchange raw bytes, then disconnect. Failures come
 * back through the ref error string. SendData sends and waits for the reply. SendDataNoWait only
 * sends, so ReadData must follow it to collect the response.
 */
namespace MeterConnection
{
    /*  
 *      Interface for Meter connection
 *      contains:
 *                  - List of Public Methods
 *                  
 *      Use as common connection to meter interface
 *  
 * ********************************************************************
 */


    public interface IMeterConnection
    {
        bool isConnected          { get; }
        //-----------------
        //  Methods
        byte[] SendData(byte[] sendBuff, ref string errorMsg, int timeOut = 1000);       // Send Data & Wait for Response
        bool Connect(ref string errorMsg, int timeOut = 1000);
        /// <summary>
        /// Unlike Connect, this takes no timeout.
        /// </summary>
        bool DisConnect(ref string errorMsg);
        bool SendDataNoWait(byte[] sendBuff, ref string errorMsg);              // Send Data & Return - Use ReadData to get Response
        byte[] ReadData(ref string errorMsg, int Timeout = 1000);               // Read Data from connection
    }
}
