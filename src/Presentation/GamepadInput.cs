/*
 * Wraps Valheim's ZInput gamepad queries so that a failed call yields false instead of throwing.
 * Pressed and Held both check Active first, so neither reads a button unless a gamepad is in use.
 * NameOf turns the configured GamepadKey values into ZInput button names, and JournalCombo joins a
 * pressed button with an optional held modifier. Every failure goes through Fail, which shares one
 * static flag, so only the first failure is logged.
 */
using System;
using WhisperOfTheWorld.Core;
using WhisperOfTheWorld.Core.Config;

namespace WhisperOfTheWorld.Presentation
{
    /// <summary>Small gate around Valheim's input singleton; all failures are local.</summary>
    internal static class GamepadInput
    {
        public const string A = "JoyButtonA";
        public const string B = "JoyButtonB";
        public const string X = "JoyButtonX";
        public const string Y = "JoyButtonY";
        public const string Up = "JoyDPadUp";
        public const string Down = "JoyDPadDown";
        public const string Left = "JoyDPadLeft";
        public const string Right = "JoyDPadRight";
        public const string LeftBumper = "JoyLBumper";
        public const string RightBumper = "JoyRBumper";

        private static bool failedOnce;

        /// <summary>
        /// False when ZInput.instance is null or when either call throws, so callers never need
        /// their own guard.
        /// </summary>
        public static bool Active
        {
            get
            {
                try
                {
                    return ZInput.instance != null && ZInput.IsGamepadActive();
                }
                catch (Exception ex)
                {
                    Fail(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Uses GetButtonDown, unlike Held, which uses GetButton for the continuous state.
        /// </summary>
        public static bool Pressed(string button)
        {
            if (button == null || !Active)
            {
                return false;
            }

            try
            {
                return ZInput.GetButtonDown(button);
            }
            catch (Exception ex)
            {
                Fail(ex);
                return false;
            }
        }

        public static bool Held(string button)
        {
            if (button == null || !Active)
            {
                return false;
            }

            try
            {
                return ZInput.GetButton(button);
            }
            catch (Exception ex)
            {
                Fail(ex);
                return false;
            }
        }

        /// <summary>
        /// Unlisted values return null, and callers treat null as "no button". The two stick
        /// presses have no public constant.
        /// </summary>
        public static string NameOf(GamepadKey key)
        {
            switch (key)
            {
                case GamepadKey.DPadUp: return Up;
                case GamepadKey.DPadDown: return Down;
                case GamepadKey.DPadLeft: return Left;
                case GamepadKey.DPadRight: return Right;
                case GamepadKey.ButtonA: return A;
                case GamepadKey.ButtonB: return B;
                case GamepadKey.ButtonX: return X;
                case GamepadKey.ButtonY: return Y;
                case GamepadKey.LeftBumper: return LeftBumper;
                case GamepadKey.RightBumper: return RightBumper;
                case GamepadKey.LeftStickPress: return "JoyLStick";
                case GamepadKey.RightStickPress: return "JoyRStick";
                default: return null;
            }
        }

        /// <summary>
        /// With ButtonA and LeftBumper, this is true only when A goes down while LB is held. If the
        /// hold is unmapped, A alone is enough. If the main button is unmapped, it never fires.
        /// </summary>
        public static bool JournalCombo(WowConfig config)
        {
            string button = NameOf(config.JournalGamepadButton.Value);
            if (button == null || !Pressed(button))
            {
                return false;
            }

            string hold = NameOf(config.JournalGamepadHold.Value);
            return hold == null || Held(hold);
        }

        /// <summary>
        /// failedOnce is static and never reset, so this warns once per process and later failures
        /// stay silent.
        /// </summary>
        private static void Fail(Exception ex)
        {
            if (failedOnce)
            {
                return;
            }

            failedOnce = true;
            Log.Warning("Gamepad input unavailable for Whisper of the World: " + ex.Message);
        }
    }
}
