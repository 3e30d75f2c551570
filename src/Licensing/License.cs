/*
 * Decides whether a feature run may go ahead, using either a paid license or a free trial capped
 * at three runs, and keeps that decision in a locally saved license state.
 * LicenseManager.CheckAccess tries the paid path first: a cached signed license token, then online
 * validation, and falls back to TrialService when no paid license applies. Both paths read the
 * clock through LicenseTime.MonotonicUtcNow, which also saves the state on each call. The trial
 * server's replies update the stored trial token, use count, price and buy URL, and any failure
 * there falls back to offline rules that need a previously verified trial token.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.EditorInput;
using Plant3DOpenEndMarker.Windows;

namespace Plant3DOpenEndMarker.Licensing
{
    internal static class LicenseTime
    {
        /// <summary>
        /// With RoundtripKind, a trailing "Z" keeps UTC, and an offset such as "+02:00" yields
        /// local time that ToUniversalTime shifts back by two hours. Null, blank or unparsable
        /// input returns false with result left as default.
        /// </summary>
        public static bool TryParseUtc(string value, out DateTime result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(value)) return false;
            if (!DateTime.TryParse(
                    value,
                    null,
                    System.Globalization.DateTimeStyles.RoundtripKind,
                    out DateTime parsed))
            {
                return false;
            }

            result = parsed.ToUniversalTime();
            return true;
        }

        /// <summary>
        /// Returns the later of the system UTC clock and the stored LastSeenUtc, so setting the
        /// clock back cannot make tokens look younger. When state is non-null it saves the state on
        /// every call, even if nothing changed.
        /// </summary>
        public static DateTime MonotonicUtcNow(LocalLicenseState state)
        {
            DateTime now = DateTime.UtcNow;
            if (state != null &&
                TryParseUtc(state.LastSeenUtc, out DateTime lastSeen) &&
                lastSeen > now)
            {
                // Clock moved backwards. Never give the user more trial time,
                // and never extend paid validation forever.
                now = lastSeen;
            }

            if (state != null)
            {
                state.LastSeenUtc = now.ToString("o");
                LocalLicenseStore.Save(state);
            }

            return now;
        }
    }

    /// <summary>
    /// In this trial-by-uses scheme, DaysRemaining holds the number of trial runs left, not days.
    /// </summary>
    internal sealed class TrialResult
    {
        public bool Active { get; set; }
        public int DaysRemaining { get; set; }
        public int UsesConsumed { get; set; }
        public bool VerificationRequired { get; set; }
        public string Error { get; set; }
    }

    internal static class TrialService
    {
        /// <summary>
        /// Skips the network only when no use is being consumed and the cached trial token
        /// validates without needing a refresh. Every other case asks the server, and any failure
        /// takes the offline fallback.
        /// </summary>
        public static TrialResult GetStatus(LocalLicenseState state, bool consumeUse = false)
        {
            state ??= LocalLicenseStore.Load();
            DateTime now = LicenseTime.MonotonicUtcNow(state);

            // An exhausted local count ends the check here, before any token check or server call.
            if (state.TrialUsesConsumed >= 3)
            {
                return Expired("You have used all " + 3 + " free trial runs.");
            }

            bool cachedValid = SignedAccessTokenVerifier.TryValidate(
                state.TrialToken,
                "trial",
                expectedInstanceId: null,
                now,
                out SignedAccessTokenPayload cachedTrialToken);

            if (!consumeUse && cachedValid &&
                !SignedAccessTokenVerifier.NeedsRefresh(cachedTrialToken, now))
            {
                return BuildStatusResult(state);
            }

            try
            {
                LicenseApiResponse response = LemonSqueezyLicenseClient.RequestTrial(
                    consumeUse,
                    state.TrialUsesConsumed);

                if (response != null)
                {
                    // Price and buy URL are cached from any non-null reply, including a rejection,
                    // so the purchase screen can show current values.
                    if (!string.IsNullOrWhiteSpace(response.price))
                    {
                        state.CachedPrice = response.price.Trim();
                    }

                    if (!string.IsNullOrWhiteSpace(response.buy_url))
                    {
                        state.CachedBuyUrl = response.buy_url.Trim();
                    }
                }

                // The new token must itself validate as a trial token against the real UTC clock
                // before it replaces the stored one. An ok reply with a missing or invalid token
                // falls through to the offline fallback below.
                if (response != null &&
                    response.ok &&
                    !string.IsNullOrWhiteSpace(response.token) &&
                    SignedAccessTokenVerifier.TryValidate(
                        response.token,
                        "trial",
                        null,
                        DateTime.UtcNow,
                        out _))
                {
                    state.TrialToken = response.token;
                    state.LastSeenUtc = DateTime.UtcNow.ToString("o");

                    if (consumeUse)
                    {
                        // Takes the higher of the local count plus one and the server's count,
                        // capped at 3. For example, local 1 and server 3 give 3, while local 1 and
                        // server 0 give 2.
                        int locallyConsumed = state.TrialUsesConsumed + 1;
                        if (response.uses_consumed > locallyConsumed)
                        {
                            locallyConsumed = response.uses_consumed;
                        }

                        state.TrialUsesConsumed = Math.Min(
                            3,
                            locallyConsumed);
                        LocalLicenseStore.Save(state);
                        return BuildConsumedUseResult(state);
                    }

                    // A status check never lowers the local count; it only raises it to the
                    // server's value.
                    if (response.uses_consumed > state.TrialUsesConsumed)
                    {
                        state.TrialUsesConsumed = Math.Min(
                            3,
                            response.uses_consumed);
                    }

                    LocalLicenseStore.Save(state);
                    return BuildStatusResult(state);
                }

                // A definitive server refusal marks every trial use as spent, so later calls stop
                // at the early check without contacting the server.
                if (response != null && !response.ok)
                {
                    state.TrialUsesConsumed = 3;
                    LocalLicenseStore.Save(state);
                    return Expired(response.error);
                }
            }
            catch (HttpRequestException)
            {
                return HandleOfflineFallback(state, cachedValid, consumeUse);
            }
            catch (TaskCanceledException)
            {
                return HandleOfflineFallback(state, cachedValid, consumeUse);
            }
            catch
            {
                return HandleOfflineFallback(state, cachedValid, consumeUse);
            }

            return HandleOfflineFallback(state, cachedValid, consumeUse);
        }

        /// <summary>
        /// Offline use is allowed only with a trial token that was valid at the start of GetStatus.
        /// Without one, the result asks for verification instead of reporting expiry.
        /// </summary>
        private static TrialResult HandleOfflineFallback(
            LocalLicenseState state,
            bool cachedValid,
            bool consumeUse)
        {
            if (!cachedValid)
            {
                return NeedInternet();
            }

            if (consumeUse)
            {
                if (state.TrialUsesConsumed >= 3)
                {
                    return Expired("You have used all " + 3 + " free trial runs.");
                }

                // Counts the run locally so that offline use still uses up the trial; the next
                // successful server reply can only raise this count.
                state.TrialUsesConsumed = Math.Min(
                    3,
                    state.TrialUsesConsumed + 1);
                LocalLicenseStore.Save(state);
                return BuildConsumedUseResult(state);
            }

            return BuildStatusResult(state);
        }

        /// <summary>
        /// Active is true even when this run brings the count to 3, because the run being consumed
        /// is itself allowed. For example, consumed 3 gives remaining 0 with Active true.
        /// </summary>
        private static TrialResult BuildConsumedUseResult(LocalLicenseState state)
        {
            int remaining = Math.Max(
                0,
                3 - state.TrialUsesConsumed);
            return new TrialResult
            {
                Active = true,
                DaysRemaining = remaining,
                UsesConsumed = state.TrialUsesConsumed
            };
        }

        /// <summary>
        /// Unlike the consumed-use result, a count of 3 here gives Active false and the exhausted
        /// message.
        /// </summary>
        private static TrialResult BuildStatusResult(LocalLicenseState state)
        {
            int remaining = Math.Max(
                0,
                3 - state.TrialUsesConsumed);
            bool active = remaining > 0;

            return new TrialResult
            {
                Active = active,
                DaysRemaining = remaining,
                UsesConsumed = state.TrialUsesConsumed,
                Error = active ? null : "You have used all " + 3 + " free trial runs."
            };
        }

        /// <summary>
        /// Reports all three uses as consumed whatever the stored count is; a blank server error is
        /// replaced by the standard exhausted message.
        /// </summary>
        private static TrialResult Expired(string error)
        {
            return new TrialResult
            {
                Active = false,
                DaysRemaining = 0,
                UsesConsumed = 3,
                VerificationRequired = false,
                Error = string.IsNullOrWhiteSpace(error)
                    ? "You have used all " + 3 + " free trial runs."
                    : error
            };
        }

        /// <summary>
        /// VerificationRequired makes CheckAccess return a verification decision rather than
        /// treating the trial as expired.
        /// </summary>
        private static TrialResult NeedInternet()
        {
            return new TrialResult
            {
                Active = false,
                VerificationRequired = true,
                Error = "Connect to the internet once to start the 3-use free trial. After verification, the signed trial token can be used offline."
            };
        }
    }

    internal sealed class LicenseAccessDecision
    {
        /// <summary>
        /// For trial decisions this holds the trial uses left; licensed and verification decisions
        /// leave it at 0.
        /// </summary>
        public LicenseAccessKind Kind { get; set; }
        public bool Allowed { get; set; }
        public int TrialDaysRemaining { get; set; }
        public string Message { get; set; }
    }

    internal static class LicenseManager
    {
        /// <summary>
        /// Allowed runs only print a trial notice. Denied runs open the license window, and access
        /// counts only if the window reports a grant and a fresh CheckAccess also allows it.
        /// </summary>
        public static bool EnsureFeatureAccess(
            Autodesk.AutoCAD.EditorInput.Editor editor,
            bool consumeTrialUse = true)
        {
            LicenseAccessDecision decision = CheckAccess(consumeTrialUse);
            if (decision.Allowed)
            {
                if (decision.Kind == LicenseAccessKind.Trial && editor != null)
                {
                    if (consumeTrialUse)
                    {
                        editor.WriteMessage(
                            "\nCD Open Ends trial: " +
                            decision.TrialDaysRemaining + " of " +
                            3 + " free trial use(s) remaining after this run.");
                    }
                    else
                    {
                        editor.WriteMessage(
                            "\nCD Open Ends trial: " +
                            decision.TrialDaysRemaining + " of " +
                            3 + " free trial use(s) remaining.");
                    }
                }

                return true;
            }

            var window = new LicenseWindow(decision);
            Autodesk.AutoCAD.ApplicationServices.Core.Application
                .ShowModalWindow(window);

            // The recheck uses the default consumeTrialUse of false, so confirming access after
            // the window does not spend another trial run.
            return window.AccessGranted && CheckAccess().Allowed;
        }

        /// <summary>
        /// The paid path is tried only when both a license key and an instance id are stored;
        /// otherwise, or after a definitive rejection, the trial rules decide.
        /// </summary>
        public static LicenseAccessDecision CheckAccess(bool consumeTrialUse = false)
        {
            LocalLicenseState state = LocalLicenseStore.Load();
            DateTime now = LicenseTime.MonotonicUtcNow(state);

            if (!string.IsNullOrWhiteSpace(state.LicenseKey) &&
                !string.IsNullOrWhiteSpace(state.InstanceId))
            {
                bool hasValidLicenseToken =
                    SignedAccessTokenVerifier.TryValidate(
                        state.LicenseToken,
                        "license",
                        state.InstanceId,
                        now,
                        out SignedAccessTokenPayload cachedLicenseToken);

                // A valid token that does not yet need a refresh grants access without any network
                // call.
                if (hasValidLicenseToken &&
                    !SignedAccessTokenVerifier.NeedsRefresh(cachedLicenseToken, now))
                {
                    return LicensedDecision();
                }

                ValidationResult online = LemonSqueezyLicenseClient.Validate(
                    state.LicenseKey,
                    state.InstanceId);

                if (online.Success)
                {
                    state.LicenseToken = online.SignedToken;
                    state.LastLicenseValidationUtc = now.ToString("o");
                    LocalLicenseStore.Save(state);
                    return LicensedDecision();
                }

                // When the server is unreachable, a token that still validates grants access even
                // if it is due for refresh.
                if (online.NetworkUnavailable &&
                    hasValidLicenseToken)
                {
                    return LicensedDecision();
                }

                // A real rejection wipes the paid license and falls through to the trial checks
                // below. An unreachable server without a valid token returns at once and never
                // falls back to the trial.
                if (!online.NetworkUnavailable)
                {
                    // Definitive rejection from the paid license provider.
                    LocalLicenseStore.ClearPaidLicense(state);
                }
                else
                {
                    return VerificationRequired(
                        "The license server could not be reached and there is no valid signed offline license token. Connect to the internet and try again.");
                }
            }

            // MonotonicUtcNow runs again inside GetStatus with this same state, so the state is
            // saved once more there.
            TrialResult trial = TrialService.GetStatus(state, consumeTrialUse);

            if (trial.VerificationRequired)
            {
                return VerificationRequired(
                    trial.Error ?? "Internet access is required to verify the trial.");
            }

            if (trial.Active)
            {
                return new LicenseAccessDecision
                {
                    Kind = LicenseAccessKind.Trial,
                    Allowed = true,
                    TrialDaysRemaining = trial.DaysRemaining,
                    Message =
                        "Free trial active — " +
                        trial.DaysRemaining + " of " +
                        3 + " free use(s) remaining."
                };
            }

            return new LicenseAccessDecision
            {
                Kind = LicenseAccessKind.TrialExpired,
                Allowed = false,
                TrialDaysRemaining = 0,
                Message = "You have used all " + 3 + " free trial runs."
            };
        }

        /// <summary>
        /// Local state changes only after the remote activation succeeds; the key is trimmed before
        /// it is stored, along with the returned instance id and signed token.
        /// </summary>
        public static ActivationResult ActivateLicense(string licenseKey)
        {
            ActivationResult result = LemonSqueezyLicenseClient.Activate(licenseKey);
            if (!result.Success) return result;

            LocalLicenseState state = LocalLicenseStore.Load();
            DateTime now = LicenseTime.MonotonicUtcNow(state);
            state.LicenseKey = licenseKey.Trim();
            state.InstanceId = result.InstanceId;
            state.LicenseToken = result.SignedToken;
            state.LastLicenseValidationUtc = now.ToString("o");
            LocalLicenseStore.Save(state);
            return result;
        }

        /// <summary>
        /// With no stored key or instance there is nothing to release, so success is reported. A
        /// failed remote deactivation leaves the local license in place.
        /// </summary>
        public static DeactivationResult DeactivateCurrentLicense()
        {
            LocalLicenseState state = LocalLicenseStore.Load();
            if (string.IsNullOrWhiteSpace(state.LicenseKey) ||
                string.IsNullOrWhiteSpace(state.InstanceId))
            {
                return new DeactivationResult { Success = true };
            }

            DeactivationResult result = LemonSqueezyLicenseClient.Deactivate(
                state.LicenseKey,
                state.InstanceId);

            if (result.Success)
            {
                LocalLicenseStore.ClearPaidLicense(state);
            }

            return result;
        }


        /// <summary>
        /// Works purely offline: it never contacts a server and does not check whether tokens need
        /// a refresh. A license token must match the stored instance id; otherwise a trial token is
        /// accepted when the stored count lies within 0 to 3 inclusive.
        /// </summary>
        internal static bool HasValidSignedEntitlement()
        {
            LocalLicenseState state = LocalLicenseStore.Load();
            DateTime now = LicenseTime.MonotonicUtcNow(state);

            if (!string.IsNullOrWhiteSpace(state.InstanceId) &&
                SignedAccessTokenVerifier.TryValidate(
                    state.LicenseToken,
                    "license",
                    state.InstanceId,
                    now,
                    out _))
            {
                return true;
            }

            // The range check rejects only out-of-range counts such as -1 or 4; a count of exactly
            // 3 passes to the token check.
            if (state.TrialUsesConsumed < 0 ||
                state.TrialUsesConsumed > 3)
            {
                return false;
            }

            return SignedAccessTokenVerifier.TryValidate(
                state.TrialToken,
                "trial",
                null,
                now,
                out _);
        }

        /// <summary>
        /// Returns the trimmed cached price, or the built-in default when nothing has been cached
        /// yet.
        /// </summary>
        public static string GetCurrentPrice()
        {
            LocalLicenseState state = LocalLicenseStore.Load();
            if (!string.IsNullOrWhiteSpace(state.CachedPrice))
            {
                return state.CachedPrice.Trim();
            }

            return "$31.99";
        }

        /// <summary>
        /// Returns the trimmed cached buy URL, or the built-in fallback URL.
        /// </summary>
        public static string GetCurrentBuyUrl()
        {
            LocalLicenseState state = LocalLicenseStore.Load();
            if (!string.IsNullOrWhiteSpace(state.CachedBuyUrl))
            {
                return state.CachedBuyUrl.Trim();
            }

            return "https://shop.example/checkout/buy/PRODUCT_ID_PLACEHOLDER";
        }

        /// <summary>
        /// Returns true whenever the fetch succeeds, even when nothing changed. Blank values are
        /// ignored, and the state is saved only if a value differs in an ordinal comparison. Values
        /// are stored untrimmed here; the getters trim them on read.
        /// </summary>
        public static bool RefreshPricingFromServer()
        {
            if (!LemonSqueezyLicenseClient.FetchRemotePricing(out string price, out string buyUrl))
            {
                return false;
            }

            LocalLicenseState state = LocalLicenseStore.Load();
            bool changed = false;

            if (!string.IsNullOrWhiteSpace(price) &&
                !string.Equals(state.CachedPrice, price, StringComparison.Ordinal))
            {
                state.CachedPrice = price;
                changed = true;
            }

            if (!string.IsNullOrWhiteSpace(buyUrl) &&
                !string.Equals(state.CachedBuyUrl, buyUrl, StringComparison.Ordinal))
            {
                state.CachedBuyUrl = buyUrl;
                changed = true;
            }

            if (changed)
            {
                LocalLicenseStore.Save(state);
            }

            return true;
        }

        public static void OpenBuyPage()
        {
            try
            {
                // UseShellExecute must be true for a URL to open in the default browser on .NET
                // Core and later, where the default is false.
                Process.Start(new ProcessStartInfo
                {
                    FileName = GetCurrentBuyUrl(),
                    UseShellExecute = true
                });
            }
            catch
            {
                // best effort only
            }
        }


        /// <summary>
        /// The paid decision leaves TrialDaysRemaining at its default of 0.
        /// </summary>
        private static LicenseAccessDecision LicensedDecision()
        {
            return new LicenseAccessDecision
            {
                Kind = LicenseAccessKind.Licensed,
                Allowed = true,
                Message = "Lifetime license active."
            };
        }

        /// <summary>
        /// Allowed is false, so EnsureFeatureAccess shows the license window with this message.
        /// </summary>
        private static LicenseAccessDecision VerificationRequired(string message)
        {
            return new LicenseAccessDecision
            {
                Kind = LicenseAccessKind.VerificationRequired,
                Allowed = false,
                Message = message
            };
        }
    }
}
