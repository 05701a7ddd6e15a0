// Stand-in for SAP's .NET Connector (namespace SAP.Middleware.Connector): destination configuration,
// destinations, repository and the connector's exceptions. Only what the SAP library (004) calls.
// A destination leads to the in-memory SAP system of InMemorySystem.cs, not to a network.
using System;
using System.Collections.Generic;

namespace SAP.Middleware.Connector
{
    public class RfcConfigParameters : Dictionary<string, string>
    {
        public const string User = "USER";
        public const string Password = "PASSWD";
        public const string MessageServerHost = "MSHOST";
        public const string AppServerHost = "ASHOST";
        public const string Language = "LANG";

        public enum EventType { CHANGED, DELETED }

        internal string Get(string key) => TryGetValue(key, out var value) ? value : null;
    }

    public class RfcConfigurationEventArgs : EventArgs
    {
        public RfcConfigurationEventArgs(RfcConfigParameters.EventType type) : this(type, null) { }

        public RfcConfigurationEventArgs(RfcConfigParameters.EventType type, RfcConfigParameters changedParameters)
        {
            Type = type;
            Parameters = changedParameters;
        }

        internal RfcConfigParameters.EventType Type { get; }
        internal RfcConfigParameters Parameters { get; }
    }

    public interface IDestinationConfiguration
    {
        RfcConfigParameters GetParameters(string destinationName);
        bool ChangeEventsSupported();
        event RfcDestinationManager.ConfigurationChangeHandler ConfigurationChanged;
    }

    /// <summary>One destination configuration per process; destinations are cached until it reports a change.</summary>
    public static class RfcDestinationManager
    {
        public delegate void ConfigurationChangeHandler(string destinationName, RfcConfigurationEventArgs args);

        private static readonly object Lock = new object();
        private static IDestinationConfiguration _configuration;
        private static readonly Dictionary<string, RfcDestination> Cache = new Dictionary<string, RfcDestination>();

        public static bool IsDestinationConfigurationRegistered()
        {
            lock (Lock) return _configuration != null;
        }

        public static void RegisterDestinationConfiguration(IDestinationConfiguration configuration)
        {
            lock (Lock)
            {
                if (_configuration != null)
                    throw new RfcConfigurationException("A destination configuration is already registered");
                _configuration = configuration;
                Cache.Clear();
                if (configuration.ChangeEventsSupported()) configuration.ConfigurationChanged += OnChanged;
            }
        }

        public static void UnregisterDestinationConfiguration(IDestinationConfiguration configuration)
        {
            lock (Lock)
            {
                if (_configuration != configuration)
                    throw new RfcConfigurationException("This destination configuration is not registered");
                configuration.ConfigurationChanged -= OnChanged;
                _configuration = null;
                Cache.Clear();
            }
        }

        public static RfcDestination GetDestination(string name)
        {
            lock (Lock)
            {
                if (Cache.TryGetValue(name, out var cached)) return cached;
                if (_configuration == null)
                    throw new RfcConfigurationException("No destination configuration registered");
                var parameters = _configuration.GetParameters(name)
                                 ?? throw new RfcConfigurationException($"Destination {name} does not exist");
                return Cache[name] = new RfcDestination(new RfcConfigParameters().With(parameters));
            }
        }

        private static void OnChanged(string name, RfcConfigurationEventArgs args)
        {
            lock (Lock) Cache.Remove(name);
        }

        private static RfcConfigParameters With(this RfcConfigParameters target, RfcConfigParameters source)
        {
            foreach (var pair in source) target[pair.Key] = pair.Value;
            return target;
        }
    }

    public static class GeneralConfiguration
    {
        /// <summary>
        /// Only stored in this stub, where nothing reads them, whereas the connector applies its
        /// general configuration to the connections and conversions it makes.
        /// </summary>
        public static uint SocketBufferSize { get; set; }
        public static bool AnyDateTimeValueAllowed { get; set; }
    }

    public static class RfcTrace
    {
        /// <summary>
        /// Only stored here, whereas the connector writes its trace files to the directory set.
        /// </summary>
        public static string TraceDirectory { get; set; }
    }

    public static class SAPConnectorInfo
    {
        /// <summary>
        /// A fixed text in this stub, where the connector reports its own version.
        /// </summary>
        public static string Version => "stand-in (in-memory SAP system)";
    }

    public class RfcDestination
    {
        private readonly RfcConfigParameters _parameters;

        internal RfcDestination(RfcConfigParameters parameters)
        {
            _parameters = parameters;
            Repository = new RfcRepository(this);
        }

        public RfcRepository Repository { get; }

        /// <summary>Logs on to the system the parameters name; throws when it can't be reached or refuses the user.</summary>
        public void Ping() => LogOn();

        internal InMemorySystem LogOn() => InMemorySystem.LogOn(
            _parameters.Get(RfcConfigParameters.AppServerHost) ?? _parameters.Get(RfcConfigParameters.MessageServerHost),
            _parameters.Get(RfcConfigParameters.User), _parameters.Get(RfcConfigParameters.Password));
    }

    public class RfcRepository
    {
        private readonly RfcDestination _destination;

        internal RfcRepository(RfcDestination destination) => _destination = destination;

        public IRfcFunction CreateFunction(string name) => new RfcFunction(_destination.LogOn().Module(name));

        public RfcStructureMetadata GetStructureMetadata(string name) => _destination.LogOn().Table(name)?.LineType
            ?? throw new RfcInvalidParameterException($"Structure {name} does not exist");
    }

    public abstract class RfcBaseException : ApplicationException
    {
        protected RfcBaseException(string message) : base(message) { }
    }

    public class RfcInvalidParameterException : RfcBaseException
    {
        internal RfcInvalidParameterException(string message) : base(message) { }
    }

    /// <summary>An exception raised by a function module; the message is the exception's key.</summary>
    public class RfcAbapException : RfcBaseException
    {
        internal RfcAbapException(string key, string[] messageParameters) : base(key) => AbapMessageParameters = messageParameters;

        public string[] AbapMessageParameters { get; }
    }

    public class RfcAbapClassicException : RfcAbapException
    {
        internal RfcAbapClassicException(string key, params string[] messageParameters) : base(key, messageParameters) { }
    }

    /// <summary>
    /// Internal here, while the connector's communication, logon, configuration and conversion
    /// exceptions are public, so code outside this stub can catch these only as RfcBaseException.
    /// </summary>
    internal class RfcCommunicationException : RfcBaseException
    {
        internal RfcCommunicationException(string message) : base(message) { }
    }

    internal class RfcLogonException : RfcBaseException
    {
        internal RfcLogonException(string message) : base(message) { }
    }

    internal class RfcConfigurationException : RfcBaseException
    {
        internal RfcConfigurationException(string message) : base(message) { }
    }

    internal class RfcConversionException : RfcBaseException
    {
        internal RfcConversionException(string message) : base(message) { }
    }
}
