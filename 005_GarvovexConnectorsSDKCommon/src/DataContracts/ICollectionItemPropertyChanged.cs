/*
 * Declares an internal ItemChanged event carrying ItemChangedEventArgs for item type T.
 */
using System;

namespace Garvovex.Connectors.SDK.Common.DataContracts
{
    internal interface ICollectionItemPropertyChanged<T>
    {
        event EventHandler<ItemChangedEventArgs<T>> ItemChanged;
    }
}
