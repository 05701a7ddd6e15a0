using System;
using Garvovex.Connectors.SDK.Common.Metadata;

namespace Garvovex.Connectors.SDK.Common.Windows.Select
{
    /// <summary>
    /// View model of the modal data selection dialog.
    /// </summary>
    public interface ISelectDialogViewModel
    {
        string QueryText { get; }

        /// <summary>
        /// Query text as entered, alongside the QueryText form.
        /// </summary>
        string RawQueryText { get; }

        /// <summary>
        /// Called before show Select Connection Editor (Modal)
        /// </summary>
        void Initialize(IConnectionProperties connectionProperties, Action<bool?> acceptDelegate);
    }
}
