/*
 * A button that paints its own colours for three states: normal, hovered and disabled. The Enabled
 * setter and SetEnabledDisabledColors apply the normal or disabled colours, and OnShown applies
 * them once the button appears. Hovering swaps in a separate background while the button is
 * enabled, and leaving restores the state colours. Disabled buttons get a one-unit border and
 * enabled ones none, set through SetBorder on the native control.
 */
using Eto.Drawing;
using Eto.Forms;
using Rhino.Runtime;
using System;

namespace Zensavo
{
    public class ZensavoEtoButton : Button
    {
        Color backColor = Color.FromArgb(63, 90, 248, 255);
        Color textColor = Colors.White;

        Color hoverBackColor = Color.FromArgb(137, 154, 251, 255);

        Color disabledTextColor = Color.FromArgb(143, 143, 143, 255);
        Color disabledBackColor = Color.FromArgb(245, 245, 245, 255);


        public override bool Enabled
        {
            get { return base.Enabled; }
            set
            {
                // Colours are applied only on an actual change, so the initial colours come from
                // OnShown rather than from this setter.
                if (base.Enabled != value)
                {
                    base.Enabled = value;

                    if (value)
                    {
                        BackgroundColor = backColor;
                        TextColor = textColor;
                        SetBorder(false);
                    }
                    else
                    {
                        BackgroundColor = disabledBackColor;
                        TextColor = disabledTextColor;
                        SetBorder(true);
                    }
                }
            }
        }

        private void SetEnabledDisabledColors()
        {
            if (Enabled)
            {
                BackgroundColor = backColor;
                TextColor = textColor;
                SetBorder(false);
            }
            else
            {
                BackgroundColor = disabledBackColor;
                TextColor = disabledTextColor;
                SetBorder(true);
            }
        }



        protected override void OnMouseEnter(MouseEventArgs e)
        {
            base.OnMouseEnter(e);
            if (Enabled)
            {
                BackgroundColor = hoverBackColor;
                TextColor = textColor;
                SetBorder(false);
            }
        }

        private void SetBorder(bool borderOn)
        {
            // On macOS the native border is left as it is.
            if (HostUtils.RunningOnOSX) return;

            var thickness = 0d;

            if (borderOn)
                thickness = 1d;

            // dynamic binds at run time, so a native control without a BorderThickness member
            // throws here.
            dynamic controlObject = ControlObject;
            dynamic border = controlObject.BorderThickness;

            border.Bottom = thickness;
            border.Left = thickness;
            border.Right = thickness;
            border.Top = thickness;

            // The thickness value is read, changed and assigned back, and writing it back is what
            // applies it when BorderThickness is a value type.
            controlObject.BorderThickness = border;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            SetEnabledDisabledColors();
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            SetEnabledDisabledColors();
        }
    }
}
