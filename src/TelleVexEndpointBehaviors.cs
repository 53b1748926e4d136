using System;
using System.ServiceModel.Configuration;
using System.ServiceModel.Channels;
using System.ServiceModel.Description;
using System.ServiceModel.Dispatcher;


namespace DaldeLia
{
	/// <summary>
	/// Replace your endpoint with this
	/// <endpointBehaviors>
	///	<behavior name="eCryptStandard">
    ///		<eCryptWCF />
    ///	</behavior>
	///	</endpointBehaviors>
	/// </summary>
	public class SolverenCryptStandardEndpointBehavior : TelleVexEndpointBehavior
	{
		protected override object CreateBehavior()
		{
			// Fixed to SolverenCryptGZip encoding; each call builds a new inspector.
			return new TelleVexMessageInspector(TelleVexMessageInspector.EncodingType.SolverenCryptGZip);
		}
	}


	/// <summary>
	/// Base class for Endpoint behavior
	/// </summary>
	public abstract class TelleVexEndpointBehavior : BehaviorExtensionElement
	{
        /// <summary>
        /// Every subclass's CreateBehavior must return a TelleVexMessageInspector, since this is
        /// the behavior type reported to WCF configuration.
        /// </summary>
        public override Type BehaviorType { get { return typeof(TelleVexMessageInspector); } }
	}

}
