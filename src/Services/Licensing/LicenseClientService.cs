using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;

namespace SEOTool.Services.Licensing
{
    /// <summary>
    /// Client of the licensing server: activation, daily verification, plans and payments.
    /// The state is valid only while a stored or newly issued entitlement passes
    /// LicenseVerificationService; no call here ever throws.
    /// </summary>
    public class LicenseClientService
    {
        private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromSeconds(20) };
        private const string UnreachableMessage = "Could not reach the licensing server. Check your internet connection and try again.";

        public static LicenseClientService Instance { get; } = new LicenseClientService();

        private LicensingState _currentState = new LicensingState { StatusMessage = "Licence not checked yet." };

        /// <summary>
        /// Never null; replaced as a whole on every change.
        /// </summary>
        public LicensingState CurrentState => _currentState;

        public event Action<LicensingState> StateChanged;

        /// <summary>
        /// The licensing server's fixed address.
        /// </summary>
        public static string GetDefaultEndpoint() => "https://licensing.seotool.app/api/v1";

        /// <summary>
        /// Loads and checks the stored entitlement, then asks the server (at most daily).
        /// </summary>
        public async Task InitializeAsync()
        {
            SetState(Evaluate(LicenseStorageService.LoadEntitlement()));
            await VerifyDailyAsync(forceCheck: false);
        }

        /// <summary>
        /// Asks the server to confirm this device's entitlement, unless a valid one was confirmed
        /// within the last 24 hours and no check is forced. When the server cannot be reached the
        /// state from the stored entitlement stays; a refusal clears it.
        /// </summary>
        public async Task VerifyDailyAsync(bool forceCheck)
        {
            if (!forceCheck && _currentState.IsValid && DateTime.UtcNow - LicenseStorageService.GetLastVerifiedUtc() < TimeSpan.FromHours(24)) return;

            string key = !string.IsNullOrEmpty(_currentState.LicenseKey) ? _currentState.LicenseKey : LicenseStorageService.LoadEntitlement()?.Payload?.LicenseKey ?? "";
            var reply = await PostAsync("/license/verify", new Dictionary<string, object>
            {
                ["license_key"] = key,
                ["device_fingerprint"] = DeviceFingerprintService.GetDeviceFingerprint()
            });
            if (reply == null) return;

            string error = null;
            if (reply.Success && LicenseVerificationService.VerifyEnvelope(reply.Entitlement, out error))
            {
                Store(reply.Entitlement);
                return;
            }
            LicenseStorageService.ClearEntitlement();
            SetState(Evaluate(null, reply.Success ? error : reply.Message ?? "The licensing server did not confirm this licence."));
        }

        public async Task<(bool, string)> ActivateLicenseAsync(string licenseKey)
        {
            var reply = await PostAsync("/license/activate", new Dictionary<string, object>
            {
                ["license_key"] = licenseKey ?? "",
                ["device_fingerprint"] = DeviceFingerprintService.GetDeviceFingerprint(),
                ["device_name"] = Environment.MachineName
            });
            if (reply == null) return (false, UnreachableMessage);
            if (!reply.Success) return (false, reply.Message ?? "Activation was refused.");
            if (!LicenseVerificationService.VerifyEnvelope(reply.Entitlement, out string error)) return (false, "Activation failed: " + error);

            Store(reply.Entitlement);
            return (true, reply.Message ?? "Licence activated.");
        }

        public async Task<(bool, string)> DeactivateLicenseAsync(string reason)
        {
            var reply = await PostAsync("/license/deactivate", new Dictionary<string, object>
            {
                ["license_key"] = _currentState.LicenseKey ?? "",
                ["device_fingerprint"] = DeviceFingerprintService.GetDeviceFingerprint(),
                ["reason"] = reason ?? ""
            });
            if (reply == null) return (false, UnreachableMessage);
            if (!reply.Success) return (false, reply.Message ?? "Deactivation was refused.");

            LicenseStorageService.ClearEntitlement();
            string message = reply.Message ?? "Licence deactivated on this computer.";
            SetState(Evaluate(null, message));
            return (true, message);
        }

        public async Task<(bool, string)> SubmitManualPaymentAsync(string utr, string name, string email, string phone, int planId, string method, string licenseKey)
        {
            var reply = await PostAsync("/payments/manual", new Dictionary<string, object>
            {
                ["utr"] = utr ?? "",
                ["customer_name"] = name ?? "",
                ["customer_email"] = email ?? "",
                ["customer_phone"] = phone ?? "",
                ["plan_id"] = planId,
                ["payment_method"] = method ?? "",
                ["license_key"] = licenseKey ?? "",
                ["device_fingerprint"] = DeviceFingerprintService.GetDeviceFingerprint()
            });
            if (reply == null) return (false, UnreachableMessage);
            return (reply.Success, reply.Message ?? (reply.Success ? "Payment submitted for verification." : "Payment submission was refused."));
        }

        /// <summary>
        /// The server's payment configuration as raw JSON (payment_methods, support), or "" when
        /// it cannot be had.
        /// </summary>
        public async Task<string> GetPaymentConfigJsonAsync()
        {
            try
            {
                using var response = await _httpClient.GetAsync(ServiceEndpoints.Resolve(GetDefaultEndpoint() + "/payment-config"));
                return response.IsSuccessStatusCode ? await response.Content.ReadAsStringAsync() : "";
            }
            catch { return ""; }
        }

        /// <summary>
        /// The plans the server lists; empty when it cannot be reached.
        /// </summary>
        public async Task<List<SubscriptionPlanDto>> GetSubscriptionPlansAsync()
        {
            try
            {
                using var response = await _httpClient.GetAsync(ServiceEndpoints.Resolve(GetDefaultEndpoint() + "/plans"));
                if (!response.IsSuccessStatusCode) return new List<SubscriptionPlanDto>();
                using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
                if (!doc.RootElement.TryGetProperty("plans", out JsonElement plans)) return new List<SubscriptionPlanDto>();
                return plans.Deserialize<List<SubscriptionPlanDto>>() ?? new List<SubscriptionPlanDto>();
            }
            catch { return new List<SubscriptionPlanDto>(); }
        }

        /// <summary>
        /// Saves an entitlement that passed verification and records the verification time.
        /// </summary>
        private void Store(SignedEntitlementEnvelope envelope)
        {
            LicenseStorageService.SaveEntitlement(envelope);
            LicenseStorageService.UpdateLastVerifiedUtc(DateTime.UtcNow);
            SetState(Evaluate(envelope));
        }

        /// <summary>
        /// The state for an entitlement: a clock set back before the last heartbeat or
        /// verification wins, then the envelope must pass LicenseVerificationService.
        /// </summary>
        private static LicensingState Evaluate(SignedEntitlementEnvelope envelope, string messageWhenNone = null)
        {
            if (LicenseStorageService.CheckClockRollback() || LicenseStorageService.GetLastVerifiedUtc() > DateTime.UtcNow.AddMinutes(5))
                return new LicensingState { ClockRollbackDetected = true, StatusMessage = "System clock rollback detected." };

            if (envelope == null)
                return new LicensingState { StatusMessage = messageWhenNone ?? "No licence is activated on this computer." };

            if (!LicenseVerificationService.VerifyEnvelope(envelope, out string error))
                return new LicensingState { StatusMessage = error };

            var payload = envelope.Payload;
            bool trial = string.Equals(payload.EntitlementType, "trial", StringComparison.OrdinalIgnoreCase);
            DateTime.TryParse(payload.ExpiresAtUtc, null, System.Globalization.DateTimeStyles.AdjustToUniversal, out DateTime expires);
            return new LicensingState
            {
                IsValid = true,
                IsPaid = !trial,
                IsTrial = trial,
                DaysRemaining = Math.Max(0, (int)Math.Ceiling((expires - DateTime.UtcNow).TotalDays)),
                LicenseKey = payload.LicenseKey ?? "",
                StatusMessage = trial ? "Free trial active." : "Licence active."
            };
        }

        private void SetState(LicensingState state)
        {
            _currentState = state;
            StateChanged?.Invoke(state);
        }

        /// <summary>
        /// Posts to the server and reads its answer, refusals included; null when it cannot be
        /// reached.
        /// </summary>
        private static async Task<ServerReply> PostAsync(string path, Dictionary<string, object> body)
        {
            try
            {
                using var response = await _httpClient.PostAsJsonAsync(ServiceEndpoints.Resolve(GetDefaultEndpoint() + path), body);
                string text = await response.Content.ReadAsStringAsync();
                ServerReply reply = null;
                try { reply = JsonSerializer.Deserialize<ServerReply>(text); } catch (JsonException) { }
                reply ??= new ServerReply { Message = $"The licensing server answered {(int)response.StatusCode} {response.ReasonPhrase}." };
                reply.Success &= response.IsSuccessStatusCode;
                return reply;
            }
            catch { return null; }
        }

        private class ServerReply
        {
            [JsonPropertyName("success")]
            public bool Success { get; set; }

            [JsonPropertyName("message")]
            public string Message { get; set; }

            [JsonPropertyName("entitlement")]
            public SignedEntitlementEnvelope Entitlement { get; set; }
        }
    }
}
