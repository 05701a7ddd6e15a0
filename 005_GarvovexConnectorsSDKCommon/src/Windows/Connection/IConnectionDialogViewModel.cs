/*
 * Declares the contract for a connection dialog's view model: it is set up from property sets and
 * options, and it yields the edited connection properties.
 */
using System;
using System.Collections.Generic;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Windows.Connection
{
    public interface IConnectionDialogViewModel
    {
        IConnectionProperties GetGarvovexConnectionProperties();

        /// <summary>
        /// Takes three separate property sequences plus the dialog options; acceptDelegate receives
        /// a nullable bool, so null can be told apart from true or false.
        /// </summary>
        void Initialize(
            IEnumerable<Property> properties,
            IEnumerable<Property> executionOptionsProperties,
            IEnumerable<Property> sourceConfigurationSelectionProperties,
            ConnectDialogOptions dialogOptions,
            Action<bool?> acceptDelegate);
    }
}
