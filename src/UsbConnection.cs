using System.IO.Ports;
using System.Management;
using System.IO;

namespace com.calranix.api
{
	sealed class UsbConnection : SerialConnection
	{
        private bool disposed = false;

		internal UsbConnection (Device device, Mode mode) : base(device, mode) {}

		public override void OnConnect ()
		{
			Open ();
		}

		/// <summary>
		/// Work is stopped before Close, and Close runs even when stopping throws. An IOException
		/// from either call is logged and not rethrown.
		/// </summary>
		public override void OnDisconnect (){
			try{
				try{
					StopWorking(true);
				}finally{
					Close();
				}
			}catch(IOException e){
				Logger.Log(e.ToString());
			}
		}

        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                disposed = true;

            }
            base.Dispose(disposing);
        }
	}
}
