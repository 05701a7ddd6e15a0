using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Metadata;
using Garvovex.Connectors.SDK.Common.Windows.Models;

namespace Garvovex.Connectors.SDK.Common.Windows
{
    /// <summary>
    /// Default implementation of controller handling logic on given properties models.
    /// </summary>
    public class DefaultEditorController : IEditorController
    {
        #region Members

        /// <summary>
        /// Top-level models only; sub-property models are reached through SubPropertyModelList and
        /// never get the PropertyChanged handler themselves.
        /// </summary>
        protected IEnumerable<PropertyModel> propertyModels;

        #endregion Members

        #region Contructors

        /// <summary>
        /// Leaves propertyModels null, so every lookup returns null and nothing is hooked until
        /// UpdatePropertyModels is called.
        /// </summary>
        public DefaultEditorController()
        {
        }

        /// <summary>
        /// Constructor taking the property models
        /// </summary>
        /// <param name="propertyModels"></param>
        public DefaultEditorController(IEnumerable<PropertyModel> propertyModels)
        {
            this.propertyModels = propertyModels;
            // Hooks change events only; unlike UpdatePropertyModels it does not run an initial
            // evaluation of the conditions.
            RegisterPropertyValueChanges();
        }

        #endregion Contructors

        #region Methods

        /// <summary>
        /// Updates the property models
        /// </summary>
        /// <param name="updatedPropertyModels"></param>
        public void UpdatePropertyModels(IEnumerable<PropertyModel> updatedPropertyModels)
        {
            // Unregister reference for the property changed events
            RegisterPropertyValueChanges(true);

            // Update the reference
            this.propertyModels = updatedPropertyModels;

            // Passing null detaches the controller: the old models are already unhooked and no
            // evaluation runs.
            if (this.propertyModels != null)
            {
                // Re register property changed event with the new reference
                RegisterPropertyValueChanges();

                // Every top-level model is evaluated with no changed model, so each condition
                // reads the current value of the property it names.
                List<PropertyUpdateInfo> propertyUpdateInfoList = new List<PropertyUpdateInfo>();

                // Run through all the properties to ensure that the configuration is correct
                GetPropertyModels().ToList().ForEach(pm => propertyUpdateInfoList.AddRange(EvaluatePropertyChange(GetPropertyModels(), pm)));

                // Apply the updates
                ApplyPropertyUpdates(propertyUpdateInfoList);
            }
        }

        /// <summary>
        /// Evaluates a changed property for updated .
        /// </summary>
        /// <param name="propertyModels">The property models.</param>
        /// <param name="propertyModel">The changed property model.</param>
        /// <param name="changedPropertyModel">The  changing property model.</param>
        /// <returns>List of <see cref="PropertyUpdateInfo"/>.</returns>
        public List<PropertyUpdateInfo> EvaluatePropertyChange(IEnumerable<PropertyModel> propertyModels, PropertyModel propertyModel, PropertyModel changedPropertyModel = null)
        {
            // Conditions are evaluated in list order, and updates for one model are merged here
            // before the sub-properties append theirs.
            List<PropertyUpdateInfo> propertyUpdateInfoList = new List<PropertyUpdateInfo>();

            // If there are no attribute conditions, then no point in continuing!
            if (propertyModel != null && propertyModel.AttributeConditions != null && propertyModel.AttributeConditions.Any(pm => pm.Type != AttributeConditionType.None))
            {
                // Once any condition has a type other than None, all conditions are walked,
                // including those of type None.
                foreach (var attributeCondition in propertyModel.AttributeConditions)
                {
                    // Before evaluating standard general update conditions (change in value of property - most of the cases)
                    // let trying to find out whether we have a custom condition, that needs a special treatment
                    if (attributeCondition.Type != AttributeConditionType.Custom)
                    {
                        const bool CONDITIONSATISFIED = true;
                        bool condition = CONDITIONSATISFIED;
                        // For the FalseWhen types the result is inverted; for example
                        // FalseWhenEquals with a matching value gives false.
                        bool inverseCondition = attributeCondition.Type != AttributeConditionType.TrueWhenEquals && attributeCondition.Type != AttributeConditionType.TrueWhenAny;

                        // The changed property is the one used in the attribute constraint, so simply do a plain compare
                        PropertyModel changingPropertyModel = changedPropertyModel ?? GetPropertyModel(attributeCondition.PropertyName);
                        // When the named property is not found, condition stays true, so a
                        // TrueWhen condition yields true and a FalseWhen condition yields false.
                        if (changingPropertyModel != null)
                        {
                            // Handle the standard condition types
                            if (attributeCondition.Type == AttributeConditionType.TrueWhenEquals || attributeCondition.Type == AttributeConditionType.FalseWhenEquals)
                            {
                                // With no changed model, changingPropertyModel was looked up by
                                // this name, so this branch always runs on the initial pass.
                                if (attributeCondition.PropertyName == changingPropertyModel.Name)
                                {
                                    // If the change comes from a Boolean Editor...
                                    if (changedPropertyModel is BooleanPropertyModel)
                                    {
                                        var thisPropertyModel = changedPropertyModel as BooleanPropertyModel;
                                        // Both sides are lower-cased with the invariant culture,
                                        // so "True" and "true" match; the comparison itself is
                                        // still ordinal string equality.
                                        condition = attributeCondition.PropertyValue.ToLower(System.Globalization.CultureInfo.InvariantCulture) == thisPropertyModel.BooleanValue.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    // If the target already is a boolean (given from existing state for being used as a condition)
                                    // then the condition is evaluated against the datatype (which is in lower case..). Only variation
                                    // expected to use is True/true same problem would apply to Yes/Yes F/False T/True etc..
                                    // What is need here is a system setting that instructs the system on how to evaluate boolean
                                    // values when used inside an attribute condition.. Hard-coding to true for now..
                                    else if (changingPropertyModel is BooleanPropertyModel)
                                    {
                                        var thisPropertyModel = changingPropertyModel as BooleanPropertyModel;
                                        condition = attributeCondition.PropertyValue.ToLower(System.Globalization.CultureInfo.InvariantCulture) == thisPropertyModel.BooleanValue.ToString().ToLower(System.Globalization.CultureInfo.InvariantCulture);
                                    }
                                    else
                                    {
                                        // Plain ordinal comparison with no case folding; a null
                                        // PropertyValue matches only a null Value.
                                        condition = attributeCondition.PropertyValue == changingPropertyModel.Value;
                                    }
                                }
                                else
                                {
                                    // Ok - seems like more properties CAN define constraints on the same property, which means that the "changingPropertyModel"
                                    // not neccessarily is the one defined inside the condition. Following code emulates orginal design, where the condition is evaluated
                                    // by checking the current state of the property defined in condition and see if it matches.
                                    if (!propertyModel.AttributeConditions.Any(ac => { return ac.PropertyName == changingPropertyModel.Name; }))
                                    {
                                        // Move to next condition - since the changed property isn't listed here at all..
                                        continue;
                                    }
                                    else
                                    {
                                        // Hooray! There are exact two references to the changinb property - one is the one that has "triggered the change event"..
                                        var thisPropertyModel = propertyModels.FirstOrDefault(pm => pm.Name == attributeCondition.PropertyName);
                                        if (thisPropertyModel != null)
                                        {
                                            // The named property is looked up in the passed list
                                            // by exact name, top level only; if it is missing,
                                            // condition keeps its previous value.
                                            condition = attributeCondition.PropertyValue == thisPropertyModel.Value;
                                        }
                                    }
                                }
                            }
                            else if (attributeCondition.Type == AttributeConditionType.TrueWhenAny || attributeCondition.Type == AttributeConditionType.FalseWhenAny)
                            {
                                // The Any types test only whether the value is non-empty;
                                // PropertyValue is ignored.
                                PropertyModel anyPropertyModel = attributeCondition.PropertyName == changingPropertyModel.Name ? changingPropertyModel : GetPropertyModel(attributeCondition.PropertyName);
                                if (anyPropertyModel != null)
                                {
                                    condition = !String.IsNullOrEmpty(anyPropertyModel.Value);
                                }
                            }
                        }

                        // Update on the attribute is needed
                        if (attributeCondition.AttributeName != null)
                        {
                            // This is the value stored in the update list; the merge below can
                            // still turn it to false.
                            bool conditionResult = inverseCondition ? !condition : condition;

                            // Handle the conditioning in a way that the last specified condition is dominant
                            var existingPropertyUpdateInfo = propertyUpdateInfoList.FirstOrDefault(pu => pu.Attribute == attributeCondition.AttributeName) as BooleanAttributePropertyUpdateInfo;
                            // If a later condition on the same attribute disagrees with an earlier
                            // one, the result becomes false, so the attribute is true only when
                            // all conditions agree on true.
                            if (existingPropertyUpdateInfo != null && existingPropertyUpdateInfo.Value != conditionResult)
                            {
                                // Set the aggregated result to false
                                existingPropertyUpdateInfo.Value = false;
                            }
                            else if (attributeCondition.AttributeName == "isEnabled")
                            {
                                propertyUpdateInfoList.Add(
                                    PropertyUpdateInfoFactory.CreateBooleanAttributeUpdate(
                                        propertyModel.Name, attributeCondition.AttributeName, conditionResult));
                            }
                            else if (attributeCondition.AttributeName == "isVisible")
                            {
                                // Visibility is set on the model at once as well as queued, so
                                // later conditions in the same pass see the new IsVisible.
                                propertyModel.IsVisible = (inverseCondition ? !condition : condition);

                                propertyUpdateInfoList.Add(
                                    PropertyUpdateInfoFactory.CreateBooleanAttributeUpdate(
                                        propertyModel.Name, attributeCondition.AttributeName, conditionResult));
                            }
                            else if (attributeCondition.AttributeName == "isReadonly")
                            {
                                propertyUpdateInfoList.Add(
                                    PropertyUpdateInfoFactory.CreateBooleanAttributeUpdate(
                                        propertyModel.Name, attributeCondition.AttributeName, conditionResult));
                            }
                            else if (attributeCondition.AttributeName == "value" && propertyModel is BooleanPropertyModel)
                            {
                                // Attribute names are compared case-sensitively here, while
                                // ApplyPropertyUpdates ignores case; any other name or casing
                                // produces no update.
                                propertyUpdateInfoList.Add(
                                    PropertyUpdateInfoFactory.CreateBooleanAttributeUpdate(
                                        propertyModel.Name, attributeCondition.AttributeName, conditionResult));
                            }
                        }
                    }
                    else
                    {
                        // Hand over the current and the changed property models...
                        PropertyModel changingPropertyModel = (changedPropertyModel ?? GetPropertyModel(attributeCondition.PropertyName));
                        // A null result means no updates; derived controllers return their updates
                        // from this hook.
                        var res = EvaluatePropertyChangeCustom(propertyModel, changingPropertyModel);

                        // Check if we got a result
                        if (res != null)
                        {
                            propertyUpdateInfoList.AddRange(res);
                        }
                    }
                }
            }

            if (propertyModel != null && propertyModel.SubPropertyModelList != null)
            {
                // Sub-properties are evaluated against the same changed model, and their updates
                // are appended after the parent's.
                propertyModel.SubPropertyModelList.ForEach(subProp => propertyUpdateInfoList.AddRange(EvaluatePropertyChange(propertyModels, subProp, changedPropertyModel)));
            }

            return propertyUpdateInfoList;
        }

        /// <summary>
        /// Applies the updates to the properties model
        /// </summary>
        /// <param name="propertyUpdateInfoList">Contains the updated related properties</param>
        public void ApplyPropertyUpdates(List<PropertyUpdateInfo> propertyUpdateInfoList)
        {
            // Apply the updates...
            foreach (var propertyUpdateInfo in propertyUpdateInfoList)
            {
                // Lookup covers top-level models and one level of sub-properties; a name not found
                // there is tried as a command id.
                var updatedPropertyModel = GetPropertyModel(propertyUpdateInfo.Name);
                if (updatedPropertyModel != null)
                {
                    if (propertyUpdateInfo is BooleanAttributePropertyUpdateInfo)
                    {
                        var boolAttributeUpdate = propertyUpdateInfo as BooleanAttributePropertyUpdateInfo;
                        if ("isEnabled".Equals(boolAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            updatedPropertyModel.IsEnabled = boolAttributeUpdate.Value;
                        }
                        else if ("isVisible".Equals(boolAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            updatedPropertyModel.IsVisible = boolAttributeUpdate.Value;
                        }
                        else if ("isReadonly".Equals(boolAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Readonly is not applied to property models
                        }
                        else if ("value".Equals(boolAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            var boolModel = updatedPropertyModel as BooleanPropertyModel;
                            if (boolModel != null)
                            {
                                boolModel.BooleanValue = boolAttributeUpdate.Value;
                            }
                            else
                            {
                                // A "value" boolean update aimed at a model that is not a
                                // BooleanPropertyModel throws and stops the remaining updates.
                                throw new ArgumentException("The attribute is not valid: " + boolAttributeUpdate.Attribute);
                            }
                        }
                        else
                        {
                            throw new ArgumentException("The attribute is not valid: " + boolAttributeUpdate.Attribute);
                        }
                    }
                    else if (propertyUpdateInfo is StringAttributePropertyUpdateInfo)
                    {
                        var stringAttributeUpdate = propertyUpdateInfo as StringAttributePropertyUpdateInfo;
                        if ("value".Equals(stringAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            var selectModel = updatedPropertyModel as SelectPropertyModel;
                            if (selectModel != null)
                            {
                                // Options are matched by their second item; if none matches, the
                                // selection becomes null.
                                selectModel.SelectedValue = selectModel.Options.FirstOrDefault(tuple => tuple.Item2 == stringAttributeUpdate.Value);
                            }
                            else
                            {
                                updatedPropertyModel.Value = stringAttributeUpdate.Value;
                            }
                        }
                    }
                    else if (propertyUpdateInfo is SelectListPropertyUpdateInfo)
                    {
                        var selectListPropertyUpdateInfo = propertyUpdateInfo as SelectListPropertyUpdateInfo;
                        var selectPropertyModel = updatedPropertyModel as SelectPropertyModel;
                        // Assumes the named model is a SelectPropertyModel; setting the options
                        // replaces the previous list.
                        selectPropertyModel.SetOptions(selectListPropertyUpdateInfo.Items.Select(nvp => new Tuple<string, string>(nvp.Name, nvp.Value)));

                        var selectedValueByCustomData = selectListPropertyUpdateInfo.CustomData as string;
                        if (selectedValueByCustomData != null)
                        {
                            // CustomData, when it is a string, selects a value after the new
                            // options are in place, so the order of these two steps matters.
                            selectPropertyModel.Value = selectedValueByCustomData;
                        }
                    }
                }
                else
                {
                    // Not in list of properties - maybe a command
                    var updatedCommandModel = GetCommandModel(propertyUpdateInfo.Name);

                    // Only boolean updates reach commands; other update kinds with unknown names
                    // are dropped silently.
                    if (updatedCommandModel != null && propertyUpdateInfo is BooleanAttributePropertyUpdateInfo)
                    {
                        var boolAttributeUpdate = propertyUpdateInfo as BooleanAttributePropertyUpdateInfo;
                        if ("isEnabled".Equals(boolAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            updatedCommandModel.IsEnabled = boolAttributeUpdate.Value;
                        }
                        else if ("isVisible".Equals(boolAttributeUpdate.Attribute, System.StringComparison.InvariantCultureIgnoreCase))
                        {
                            updatedCommandModel.IsVisible = boolAttributeUpdate.Value;
                        }
                        else
                        {
                            throw new ArgumentException("The attribute is not valid: " + boolAttributeUpdate.Attribute);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Executes a command
        /// </summary>
        /// <param name="commandId">The id of the command</param>
        /// <param name="parameters">The parameters to use</param>
        /// <param name="userNotificationInfo"></param>
        /// <returns>List of PropertyUpdateInfo describing changes done to properties</returns>
        public virtual List<PropertyUpdateInfo> ExecuteCommand(string commandId, IExecuteCommandParameters parameters, out IUserNotificationInfo userNotificationInfo)
        {
            // The base controller has no commands; overrides supply the behavior.
            userNotificationInfo = null;
            return new List<PropertyUpdateInfo>();
        }

        /// <summary>
        /// Evalutes a changed property for updated .
        /// </summary>
        /// <param name="propertyModel">The changed property model.</param>
        /// <param name="changedPropertyModel">The  changing property model.</param>
        /// <returns>List of <see cref="PropertyUpdateInfo"/>.</returns>
        protected virtual IEnumerable<PropertyUpdateInfo> EvaluatePropertyChangeCustom(PropertyModel propertyModel, PropertyModel changedPropertyModel = null)
        {
            // Returning null means the Custom condition produces no update.
            return null;
        }

        /// <summary>
        /// A property has changed value
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="propertyChangedEventArgs"></param>
        private void PropertyModel_PropertyChanged(object sender, PropertyChangedEventArgs propertyChangedEventArgs)
        {
            PropertyModel changingPropertyModel = sender as PropertyModel;
            // Only changes to "Value" trigger evaluation; the IsVisible and IsEnabled changes made
            // by the updates do not re-enter here.
            if (this.propertyModels == null || changingPropertyModel == null || propertyChangedEventArgs.PropertyName != "Value")
            {
                return;
            }

            // First find out if there are properties effected (most likely)
            var propertiesToEvaluate = GetPropertyModels().Where(
                pm => (pm.AttributeConditions != null && pm.AttributeConditions.Any(ac => ac.PropertyName == changingPropertyModel.Name)) ||
                    (pm.SubPropertyModelList != null && pm.SubPropertyModelList.Any(subProp => subProp.AttributeConditions != null && subProp.AttributeConditions.Any(ac => ac.PropertyName == changingPropertyModel.Name))));
            var propertyUpdateInfoList = new List<PropertyUpdateInfo>();
            // The changed model is passed in, so conditions naming other properties go to the
            // multi-reference branch instead of their own lookup.
            propertiesToEvaluate.ToList().ForEach(pm => propertyUpdateInfoList.AddRange(EvaluatePropertyChange(GetPropertyModels(), pm, changingPropertyModel)));

            // Apply the updates
            ApplyPropertyUpdates(propertyUpdateInfoList);
        }

        #region Helpers

        private CommandViewModel GetCommandModel(string id)
        {
            // Assumes Commands is non-null on every top-level model; sub-property commands are not
            // searched.
            return GetPropertyModels().SelectMany(pm => pm.Commands).FirstOrDefault(cmd => cmd.Id == id);
        }

        /// <summary>
        /// Finds the PropertyModel for a give property <paramref name="name"/>
        /// </summary>
        /// <param name="name">The Name of the property</param>
        /// <returns>The property matching the given name</returns>
        protected PropertyModel GetPropertyModel(string name)
        {
            if (this.propertyModels == null || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var propertyModel = GetPropertyModels().FirstOrDefault(pm => pm.Name == name);

            if (propertyModel == null)
            {
                // Only one level of nesting is searched, and a top-level match takes precedence
                // over a sub-property with the same name.
                propertyModel = GetPropertyModels().SelectMany(pm => pm.SubPropertyModelList != null ? pm.SubPropertyModelList : new List<PropertyModel>())
                                                                          .FirstOrDefault(spm => spm.Name == name);
            }
            return propertyModel;
        }

        protected IEnumerable<PropertyModel> GetPropertyModels()
        {
            return this.propertyModels;
        }

        /// <summary>
        /// Register for property value changes
        /// </summary>
        private void RegisterPropertyValueChanges(bool unhook = false)
        {
            if (this.propertyModels == null) return;

            if (unhook)
            {
                // Runs before the reference is replaced so the old models stop calling back into
                // this controller.
                this.propertyModels.ToList().ForEach(pm => pm.PropertyChanged -= PropertyModel_PropertyChanged);
                return;
            }

            // Calling this twice without unhooking attaches the handler twice, so every change
            // would be evaluated twice.
            this.propertyModels.ToList().ForEach(pm => pm.PropertyChanged += PropertyModel_PropertyChanged);
        }
        #endregion Helpers
        #endregion Methods
    }
}
