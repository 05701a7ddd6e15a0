/*
 * Tests DefaultEditorController on three models indexed 0 "source", 1 "other" and 2 "target",
 * where only target carries conditions on its isEnabled attribute. Some tests change a value after
 * UpdatePropertyModels to check that the controller reacts to the change. Others set values before
 * the call to check its first evaluation. Together they pin down case-sensitive text equality, the
 * meaning of "any", boolean comparison for checkboxes, and that all conditions on one attribute
 * must agree.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using Garvovex.Connectors.SDK.Common.DataContracts;
using Garvovex.Connectors.SDK.Common.Windows;
using Garvovex.Connectors.SDK.Common.Windows.Models;
using Xunit;

namespace Tests.Windows
{
    /// <summary>
    /// The dialogs' property rules: a change of one property's value enables or disables another
    /// through the attribute conditions of the connector metadata.
    /// </summary>
    public class EditorControllerTests
    {
        // Under Mono the models' change notification must not reach WPF's Application (absent
        // here): these raise PropertyChanged directly, as the base does without an application.
        private class TextModel : StringPropertyModel
        {
            /// <summary>
            /// The name serves as both name and display name; the value is the last argument.
            /// </summary>
            public TextModel(string name, string value, List<AttributeConditionMetadata> conditions)
                : base(name, name, null, null, null, conditions, null, null, value) { }

            public override void OnPropertyChanged(string name) => OnPropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        private class CheckboxModel : BooleanPropertyModel
        {
            public CheckboxModel(string name, string value)
                : base(name, name, null, null, null, null, null, null, value) { }

            public override void OnPropertyChanged(string name) => OnPropertyChanged(this, new PropertyChangedEventArgs(name));
        }

        /// <summary>
        /// Tests read the models by position, so this order must stay as it is.
        /// </summary>
        private static List<PropertyModel> Models(string sourceInputType, string sourceValue, params AttributeConditionMetadata[] conditions)
        {
            return new List<PropertyModel>
            {
                sourceInputType == "checkbox" ? new CheckboxModel("source", sourceValue) : (PropertyModel)new TextModel("source", sourceValue, null),
                new TextModel("other", null, null),
                new TextModel("target", null, conditions.ToList())
            };
        }

        /// <summary>
        /// Conditions point at "source" unless another property name is given.
        /// </summary>
        private static AttributeConditionMetadata Condition(AttributeConditionType type, string value, string propertyName = "source") =>
            new AttributeConditionMetadata { AttributeName = "isEnabled", Type = type, PropertyName = propertyName, PropertyValue = value };

        /// <summary>
        /// TrueWhenEquals on text is case-sensitive, so "a" against "A" leaves target disabled. The
        /// Any types treat "" as no value.
        /// </summary>
        [Theory]
        [InlineData(AttributeConditionType.TrueWhenEquals, "a", "a", true)]
        [InlineData(AttributeConditionType.TrueWhenEquals, "a", "A", false)]
        [InlineData(AttributeConditionType.FalseWhenEquals, "a", "a", false)]
        [InlineData(AttributeConditionType.FalseWhenEquals, "a", "b", true)]
        [InlineData(AttributeConditionType.TrueWhenAny, null, "x", true)]
        [InlineData(AttributeConditionType.TrueWhenAny, null, "", false)]
        [InlineData(AttributeConditionType.FalseWhenAny, null, "x", false)]
        [InlineData(AttributeConditionType.FalseWhenAny, null, "", true)]
        public void Value_change_sets_the_conditioned_attribute(AttributeConditionType type, string conditionValue, string newValue, bool enabled)
        {
            var models = Models("text", null, Condition(type, conditionValue));
            var controller = new DefaultEditorController();
            controller.UpdatePropertyModels(models);

            // Set after UpdatePropertyModels, so only the change notification can update target.
            models[0].Value = newValue;

            Assert.Equal(enabled, models[2].IsEnabled);
        }

        /// <summary>
        /// "1" and "0" compare as booleans whatever the condition's case. "true" against "0"
        /// disables target, while "False" against "0" enables it.
        /// </summary>
        [Theory]
        [InlineData("True", "1", true)]
        [InlineData("true", "0", false)]
        [InlineData("False", "0", true)]
        public void Checkbox_values_compare_as_booleans(string conditionValue, string checkboxValue, bool enabled)
        {
            var models = Models("checkbox", checkboxValue, Condition(AttributeConditionType.TrueWhenEquals, conditionValue));

            // No value changes here; IsEnabled comes from the first evaluation alone.
            new DefaultEditorController().UpdatePropertyModels(models);

            Assert.Equal(enabled, models[2].IsEnabled);
        }

        [Theory]
        [InlineData("a", "b", true)]
        [InlineData("a", "x", false)]
        [InlineData("x", "b", false)]
        public void Conditions_on_one_attribute_hold_only_when_all_agree(string sourceValue, string otherValue, bool enabled)
        {
            // Both conditions hold only for source "a" and other "b"; one mismatch is enough to
            // disable target.
            var models = Models("text", sourceValue, Condition(AttributeConditionType.TrueWhenEquals, "a"), Condition(AttributeConditionType.TrueWhenEquals, "b", "other"));
            models[1].Value = otherValue;

            new DefaultEditorController().UpdatePropertyModels(models);

            Assert.Equal(enabled, models[2].IsEnabled);
        }

        [Fact]
        public void A_change_to_another_property_leaves_an_any_condition_on_its_own_property()
        {
            // source stays empty, so its any condition fails. Setting other to "b" meets the
            // second condition, yet target remains disabled.
            var models = Models("text", null, Condition(AttributeConditionType.TrueWhenAny, null), Condition(AttributeConditionType.TrueWhenEquals, "b", "other"));
            new DefaultEditorController().UpdatePropertyModels(models);

            models[1].Value = "b";

            Assert.False(models[2].IsEnabled);
        }

        [Fact]
        public void A_checkbox_value_set_directly_is_its_boolean_value()
        {
            var models = Models("checkbox", "0", Condition(AttributeConditionType.TrueWhenEquals, "true"));
            new DefaultEditorController().UpdatePropertyModels(models);

            models[0].Value = "1";

            // Setting Value to "1" also sets BooleanValue, and that satisfies the "true"
            // condition.
            Assert.True(((BooleanPropertyModel)models[0]).BooleanValue);
            Assert.True(models[2].IsEnabled);
        }
    }
}
