/*
 * Animates a view's height between 0 and HeightRequestAnimated whenever IsVisibleAnimated changes,
 * so the view slides open or closed instead of appearing at once. The bindable property's change
 * callback forwards to AnimateIsVisible. That method acts only after OnAttachedTo has stored the
 * view, and OnAttachedTo stores it only when IsEnabled is true at attach time. The behavior copies
 * the attached view's BindingContext so that a binding on IsVisibleAnimated resolves against the
 * same source as the view. Showing and hiding use separately named animations, and a hide clears
 * IsVisible only if it runs to its end.
 */
using System;
using Xamarin.Forms;

namespace SelmeVex.TeleService.RequesterClient.Forms.Views.Component.Behaviors
{
    public class IsVisibileAnimatedBehaviour : Behavior<View>
    {
        public static readonly BindableProperty IsVisibleAnimatedProperty = BindableProperty.Create(
            nameof(IsVisibleAnimated),
            typeof(bool),
            typeof(IsVisibileAnimatedBehaviour),
            false,
            propertyChanged: IsVisbleAnimatedPropertyChanged);

        /// <summary>
        /// Read only in OnAttachedTo, so changing it after the behavior is attached has no effect.
        /// </summary>
        public bool IsEnabled { get; set; } = true;
        
        public bool IsVisibleAnimated
        {
            get => (bool) GetValue(IsVisibleAnimatedProperty);
            set => SetValue(IsVisibleAnimatedProperty, value);
        }

        /// <summary>
        /// Plain property used as the full height when shown and as the starting height of a hide;
        /// with the default 0, both animations move between 0 and 0.
        /// </summary>
        public double HeightRequestAnimated { get; set; }
        
        private View view;

        private static void IsVisbleAnimatedPropertyChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is IsVisibileAnimatedBehaviour behavior)
            {
                behavior.AnimateIsVisible((bool) newValue);
            }
        }

        protected override void OnAttachedTo(View bindable)
        {
            base.OnAttachedTo(bindable);
            // When disabled, view stays null, so a later IsVisibleAnimated change is ignored in
            // AnimateIsVisible.
            if (!IsEnabled)
            {
                return;
            }
            
            bindable.BindingContextChanged += BindableBindingContextChanged;
            view = bindable;
            // The initial state is applied without animation, e.g. IsVisibleAnimated false gives
            // IsVisible false and HeightRequest 0.
            view.IsVisible = IsVisibleAnimated;
            view.HeightRequest = view.IsVisible ? HeightRequestAnimated : 0;
        }

        protected override void OnDetachingFrom(View bindable)
        {
            base.OnDetachingFrom(bindable);
            bindable.BindingContextChanged -= BindableBindingContextChanged;
            BindingContext = null;
            view = null;
        }

        private void BindableBindingContextChanged(object sender, EventArgs e)
        {
            BindingContext = (sender as BindableObject)?.BindingContext;
        }
        
        private void AnimateIsVisible(bool isVisible)
        {
            if (view == null)
            {
                return;
            }

            // Skips when already in the requested state, so repeated values do not restart the
            // animation; a running hide still counts as visible, so showing again stops it.
            if (view.IsVisible == isVisible && !(isVisible && view.AnimationIsRunning("behavior-hide-view")))
            {
                return;
            }
            
            if (isVisible)
            {
                view.AbortAnimation("behavior-hide-view");
                // Restarting from 0 makes the show grow from collapsed, even if an aborted hide
                // left the height partway.
                view.HeightRequest = 0;
                view.IsVisible = true;
                view.Animate("behavior-show-view", height =>
                    {
                        view.HeightRequest = height;
                    },
                    0,
                    HeightRequestAnimated, length: 250, easing: Easing.CubicInOut);
            }
            else
            {
                view.Animate("behavior-hide-view", height =>
                    {
                        view.HeightRequest = height;
                    },
                    HeightRequestAnimated,
                    0, 16, 250, Easing.CubicInOut, (h, b) => { if (!b) view.IsVisible = false; });
            }
        }
    }
}
