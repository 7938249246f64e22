/*
 * Checks the authentication pieces from the outside: the challenge-response gate with its session
 * key, persistent key and lockout; the per-host limit on distinct password guesses; and the store
 * that pins a host key after the first proof. Each gate test derives a key from a password using
 * one shared random salt and a low iteration count. It asks the gate for a challenge with Begin
 * and answers it with Submit. A clock delegate passed to the gate lets the lockout test move time
 * forward by hand. MemoryHosts keeps known hosts in a dictionary and can be made to fail on load.
 */
using RemoteDesktop.Core.Auth;

namespace RemoteDesktop.Core.Tests;

public class AuthTests
{
    /// <summary>
    /// Gate hands Salt and this count to AuthGate along with the key derived from them, and any
    /// test that re-derives a key must use the same pair to get the same bytes.
    /// </summary>
    private const int Iterations = 1000;
    private static readonly byte[] Salt = PasswordVerifier.CreateSalt();

    /// <summary>
    /// maxAttempts defaults to 5 and a lockout lasts 30 seconds; now stays null unless a test has
    /// to steer the clock.
    /// </summary>
    private static AuthGate Gate(string password, Func<DateTime>? now = null, int maxAttempts = 5) =>
        new(PasswordVerifier.DeriveKey(password, Salt, Iterations), Salt, Iterations, maxAttempts, TimeSpan.FromSeconds(30), now);

    [Fact]
    public void Session_password_is_accepted_and_gives_the_transport_key()
    {
        var gate = Gate("k7Pq9xYz");
        var challenge = gate.Begin();

        var result = gate.Submit(PasswordVerifier.CreateResponse("k7Pq9xYz", challenge), out var credential, out var transportKey);

        Assert.Equal(AuthResult.Ok, result);
        Assert.Equal(AuthCredential.Session, credential);
        var key = PasswordVerifier.DeriveKey("k7Pq9xYz", Salt, Iterations);
        // The expected transport key is recomputed from the password key and this challenge's
        // nonce, not taken from the password key alone.
        Assert.Equal(PasswordVerifier.DeriveTransportKey(key, challenge.Nonce), transportKey);
    }

    [Fact]
    public void Persistent_key_is_accepted_when_the_session_key_does_not_match()
    {
        var gate = Gate("session1");
        // The persistent key comes from a different password than the session one, so only the
        // fallback to it can make this submission succeed.
        gate.PersistentKey = PasswordVerifier.DeriveKey("Kalici-Sifre-2024", Salt, Iterations);
        var challenge = gate.Begin();

        Assert.Equal(AuthResult.Ok, gate.Submit(PasswordVerifier.CreateResponse("Kalici-Sifre-2024", challenge), out var credential));
        Assert.Equal(AuthCredential.Persistent, credential);
    }

    [Fact]
    public void Wrong_or_replayed_response_is_refused()
    {
        var gate = Gate("right");
        var challenge = gate.Begin();
        // A failed submission reports no credential and leaves the transport key null.
        Assert.Equal(AuthResult.WrongPassword, gate.Submit(PasswordVerifier.CreateResponse("wrong", challenge), out var credential, out var key));
        Assert.Equal(AuthCredential.None, credential);
        Assert.Null(key);

        // The nonce is spent: the right answer to it no longer counts.
        Assert.Equal(AuthResult.WrongPassword, gate.Submit(PasswordVerifier.CreateResponse("right", challenge)));
    }

    [Fact]
    public void Lockout_refuses_even_the_right_password_until_it_ends()
    {
        var now = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        var gate = Gate("right", () => now, maxAttempts: 2);

        Assert.Equal(AuthResult.WrongPassword, gate.Submit(PasswordVerifier.CreateResponse("a", gate.Begin())));
        // With maxAttempts 2, the second wrong answer already returns TooManyAttempts rather than
        // WrongPassword: the submission that reaches the limit reports the lockout.
        Assert.Equal(AuthResult.TooManyAttempts, gate.Submit(PasswordVerifier.CreateResponse("b", gate.Begin())));
        Assert.True(gate.IsLocked);
        Assert.Equal(AuthResult.TooManyAttempts, gate.Submit(PasswordVerifier.CreateResponse("right", gate.Begin())));

        // The lambda captures the local now, so moving it forward 31 seconds, past the 30-second
        // lockout, is seen by the gate.
        now = now.AddSeconds(31);
        Assert.False(gate.IsLocked);
        Assert.Equal(AuthResult.Ok, gate.Submit(PasswordVerifier.CreateResponse("right", gate.Begin())));
    }

    [Fact]
    public void Attempt_limiter_counts_distinct_passwords_in_the_window()
    {
        var limiter = new PasswordAttemptLimiter();
        var t0 = new DateTime(2026, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        Assert.True(limiter.TryBegin("host", "one", t0));
        // The same password twice counts once, so "one", "two" and "three" are three distinct
        // guesses and all pass.
        Assert.True(limiter.TryBegin("host", "one", t0));
        Assert.True(limiter.TryBegin("host", "two", t0));
        Assert.True(limiter.TryBegin("host", "three", t0));
        // A fourth distinct password within the window is refused for this host.
        Assert.False(limiter.TryBegin("host", "four", t0));
        // Counts are kept per host name, so the same guess for another host still passes.
        Assert.True(limiter.TryBegin("other", "four", t0));

        // Once the window has passed since t0, the host's earlier guesses no longer count against
        // it.
        Assert.True(limiter.TryBegin("host", "four", t0 + PasswordAttemptLimiter.Window + TimeSpan.FromSeconds(1)));

        limiter.ProofSeen("other");
        Assert.True(limiter.TryBegin("other", "x", t0));
    }

    private sealed class MemoryHosts : IKnownHostPersistence
    {
        public Dictionary<string, KnownHost> Stored = new();
        public bool Fail;
        /// <summary>
        /// Setting Fail makes Load throw IOException, which drives the store into its
        /// StoreUnavailable result.
        /// </summary>
        public IReadOnlyDictionary<string, KnownHost> Load() => Fail ? throw new IOException() : Stored;
        /// <summary>
        /// Save copies the dictionary it is given, so Stored shows what was saved and not the
        /// store's live map.
        /// </summary>
        public void Save(IReadOnlyDictionary<string, KnownHost> all) => Stored = new(all);
    }

    [Fact]
    public void Known_host_is_pinned_on_first_proof_and_a_changed_key_is_reported()
    {
        var persistence = new MemoryHosts();
        var store = new KnownHostStore(persistence);
        var now = DateTime.UtcNow;
        byte[] key = [1, 2, 3], other = [9, 9, 9];

        Assert.Equal(PinCheck.NoPin, store.Check("dev", key));
        store.RecordAfterProof("dev", key, now);
        Assert.Equal(PinCheck.Match, store.Check("dev", key));
        Assert.True(persistence.Stored.ContainsKey("dev"));

        // A second proof with a different key does not replace the pin; the check with that key
        // then reports Changed.
        store.RecordAfterProof("dev", other, now);
        Assert.Equal(PinCheck.Changed, store.Check("dev", other));

        // Trust takes the new key and marks it as trusted by the user, yet FirstSeen keeps the
        // first record's time and not this later one.
        store.Trust("dev", other, now.AddMinutes(1));
        Assert.Equal(PinCheck.Match, store.Check("dev", other));
        Assert.True(persistence.Stored["dev"].TrustedByUser);
        Assert.Equal(now, persistence.Stored["dev"].FirstSeen);
    }

    [Fact]
    public void Known_host_store_reports_unavailable_and_evicts_the_oldest()
    {
        var persistence = new MemoryHosts { Fail = true };
        var store = new KnownHostStore(persistence);
        // A load failure is reported as StoreUnavailable, never as NoPin.
        Assert.Equal(PinCheck.StoreUnavailable, store.Check("dev", [1]));

        persistence.Fail = false;
        var t0 = DateTime.UtcNow;
        // Fills the store to MaxEntries with d0, d1 and so on, each one a second later than the
        // last.
        for (var i = 0; i < KnownHostStore.MaxEntries; i++)
            store.RecordAfterProof("d" + i, [1], t0.AddSeconds(i));
        // Recording d0 again moves its time an hour ahead, which leaves d1 as the oldest; adding
        // "new" then evicts d1, not d0.
        store.RecordAfterProof("d0", [1], t0.AddHours(1));
        store.RecordAfterProof("new", [2], t0.AddHours(2));

        Assert.Equal(KnownHostStore.MaxEntries, persistence.Stored.Count);
        Assert.Equal(PinCheck.Match, store.Check("d0", [1]));
        Assert.Equal(PinCheck.NoPin, store.Check("d1", [1]));
    }
}
