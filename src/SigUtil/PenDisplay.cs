namespace SigUtil
{
	using System;
	using log4net;
	using System.IO;
	using System.Reflection;
	using System.Threading;
	using System.Drawing;
	using SignTool;


	public class PenDisplay
	{
		private int _gvMonitorNumber;
		private bool _isRemote;
		private string _gvManufacturerName = string.Empty;
		private string _gvUniqueID = string.Empty;
		private Rectangle _gvDisplayBounds;
		private Rectangle _gvDisplayWorkingArea;

		/// <summary>
		/// Gets GemViewManufacturerName read only value.
		/// </summary>
		public string GemViewManufacturerName
		{
			get { return _gvManufacturerName; }
		}

		/// <summary>
		/// Gets GemViewUniqueID read only value.
		/// </summary>
		public string GemViewUniqueID
		{
			get { return _gvUniqueID; }
		}

		/// <summary>
		/// Gets GemViewMonitorNumber read only value.
		/// </summary>
		public int GemViewMonitorNumber
		{
			get { return _gvMonitorNumber;}
		}

		/// <summary>
		/// Gets IsRemoteEnvironment read only value.
		/// </summary>
		public bool IsRemoteEnvironment		
		{
			get { return _isRemote;}
		}

		/// <summary>
		/// Gets GemViewDisplayBounds read only value.
		/// </summary>
		public Rectangle GemViewDisplayBounds	
		{
			get { return _gvDisplayBounds;}
		}

		/// <summary>
		/// Gets GemViewDisplayWorkingArea read only value.
		/// </summary>
		public Rectangle GemViewDisplayWorkingArea
		{
			get { return _gvDisplayWorkingArea;}
		}

		private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
		
		/// <summary>
		/// Constructor of Class
		/// </summary>
		public PenDisplay()
		{
			if(!LogManager.GetRepository().Configured) 
			{   
				FileInfo fileInfo = new FileInfo(Path.Combine(Path.GetDirectoryName( Assembly.GetExecutingAssembly().Location ), "Log4Net.config"));
				if( !fileInfo.Exists )
					throw new FileLoadException(string.Format("The configuration file {0} does not exist", fileInfo));
				
				log4net.Config.XmlConfigurator.Configure(fileInfo);
			}
			
			if (log.IsDebugEnabled)
				log.Debug("In PenDisplay");
		}

		/// <summary>
		/// Gets TD Monitor Number.
		/// </summary>
		/// <returns>
		///		returns Monitor Number.
		/// </returns>
		public int GetTDMonitorNumber()
		{
			if (log.IsDebugEnabled)
				log.Debug("In GetTDMonitorNumber");

			int monitorNumber = 0;
            try
            {
                if (Utilities.GemView == null)
                    Utilities.CreateAutoContextGemView();
                monitorNumber = Utilities.ScreenIndex;
            }
            catch (Exception)
			{
			}

			if (log.IsDebugEnabled)
				log.Debug("Out GetTDMonitorNumber");

			return monitorNumber; 
		}

		/// <summary>
		/// Determines Whether GemView connected.
		/// </summary>
		/// <returns>
		///		True or False
		/// </returns>
		public bool IsPenDisplayConnected()
		{
			if (log.IsDebugEnabled)
				log.Debug("In IsPenDisplayConnected");
			
			bool isPresent = false;
            try
            {
                if (log.IsDebugEnabled)
                    log.Debug("IsPenDisplayConnected :: Before TopazTabletCapture.GemViewDeviceAccess");

                TopazTabletCapture.GemViewDeviceAccess gvDevice = new TopazTabletCapture.GemViewDeviceAccess();
                isPresent = gvDevice.Present;
                _isRemote = gvDevice.Remote;

                // CreateAutoContextGemView should not be accessed more than once to prevent the following error:
                // ULW_NotifyPenMoveError : 8020001B : USBServiceNotRunning : The USB service is not running.

                if (Utilities.GemView == null)
                {
                    if (log.IsDebugEnabled)
                        log.Debug("IsPenDisplayConnected :: Before calling CreateAutoContextGemView.");
                    Utilities.CreateAutoContextGemView();
                }

                if (log.IsDebugEnabled)
                    log.Debug("IsPenDisplayConnected :: Before getting GemView information.");

                _gvManufacturerName = Utilities.GemView.Product;
                _gvUniqueID = Utilities.GemView.DisplayID;
                _gvMonitorNumber = Utilities.ScreenIndex;
                _gvDisplayBounds = Utilities.GemView.DisplayBounds;
                _gvDisplayWorkingArea = Utilities.GemView.DisplayWorkingArea;


            }
            catch (Exception)
			{
			}

			if (log.IsDebugEnabled)
				log.Debug("Out IsPenDisplayConnected");

			return isPresent;
		}

		/// <summary>
		/// Gets Display Bounds as a Rectangle.
		/// </summary>
		/// <returns>
		///	Rectangle of Display Bounds
		/// </returns>
		public Rectangle GetTDDisplayBounds()
		{
			if (log.IsDebugEnabled)
				log.Debug("In GetTDDisplayBounds");

			Rectangle bounds = new Rectangle();
            try
            {
                if (Utilities.GemView == null)
                    Utilities.CreateAutoContextGemView();
                bounds = Utilities.GemView.DisplayBounds;
            }
            catch (Exception)
			{
			}

			if (log.IsDebugEnabled)
				log.Debug("Out GetTDDisplayBounds");

			return bounds;
		}
	}
}
