/*
 * Holds the display data and stat values of one playable character as bindable properties for the
 * UI. Each value is stored in a Property object exposed for binding, with a plain accessor that
 * reads and writes through it, so code can set a field directly and bound views see the change.
 * The class only stores values: nothing here fills them in, computes them or checks that they are
 * consistent.
 */
using System;
using EZData;
using UnityEngine;
using Random = UnityEngine.Random;

namespace Ui {
    public class Character : Context {
        #region Icon
        /// <summary>
        /// The icon is stored as a string, like the other text fields.
        /// </summary>
        public Property<string> IconProperty { get { return _privateIconProperty; } }
        public string Icon { get { return IconProperty.GetValue(); } set { IconProperty.SetValue(value); } }
        private readonly Property<string> _privateIconProperty = new Property<string>();
        #endregion

        #region Name
        public Property<string> NameProperty { get { return _privateNameProperty; } }
        public string Name { get { return NameProperty.GetValue(); } set { NameProperty.SetValue(value); } }
        private readonly Property<string> _privateNameProperty = new Property<string>();
        #endregion

        #region Description
        public Property<string> DescriptionProperty { get { return _privateDescriptionProperty; } }
        public string Description { get { return DescriptionProperty.GetValue(); } set { DescriptionProperty.SetValue(value); } }
        private readonly Property<string> _privateDescriptionProperty = new Property<string>();
        #endregion

        #region Unlocked
        /// <summary>
        /// Unlocked is a plain flag. Nothing in this class sets or checks it, so any rules for
        /// unlocking a character are applied from outside.
        /// </summary>
        public Property<bool> UnlockedProperty { get { return _privateUnlockedProperty; } }
        public bool Unlocked { get { return UnlockedProperty.GetValue(); } set { UnlockedProperty.SetValue(value); } }
        private readonly Property<bool> _privateUnlockedProperty = new Property<bool>();
        #endregion

        #region Health
        /// <summary>
        /// Health, Regeneration, Evasion and Reaction are float stats. This class sets no range or
        /// unit for them.
        /// </summary>
        public Property<float> HealthProperty { get { return _privateHealthProperty; } }
        public float Health { get { return HealthProperty.GetValue(); } set { HealthProperty.SetValue(value); } }
        private readonly Property<float> _privateHealthProperty = new Property<float>();
        #endregion

        #region Regeneration
        public Property<float> RegenerationProperty { get { return _privateRegenerationProperty; } }
        public float Regeneration { get { return RegenerationProperty.GetValue(); } set { RegenerationProperty.SetValue(value); } }
        private readonly Property<float> _privateRegenerationProperty = new Property<float>();
        #endregion

        #region Evasion
        public Property<float> EvasionProperty { get { return _privateEvasionProperty; } }
        public float Evasion { get { return EvasionProperty.GetValue(); } set { EvasionProperty.SetValue(value); } }
        private readonly Property<float> _privateEvasionProperty = new Property<float>();
        #endregion

        #region Reaction
        public Property<float> ReactionProperty { get { return _privateReactionProperty; } }
        public float Reaction { get { return ReactionProperty.GetValue(); } set { ReactionProperty.SetValue(value); } }
        private readonly Property<float> _privateReactionProperty = new Property<float>();
        #endregion
    }
}
