/*
 * Produces the text of a JavaScript Promise that waits until an element is present and unchanged
 * for a quiet period. The element is reached through a chain of CSS selectors, where each later
 * selector is queried inside the open shadow roots of the previous matches. TryNormalizePath trims
 * and bounds the selector list. Build runs it again, checks the timing arguments and splices the
 * selectors, timings and limits into the script. The script resolves once with a JSON string
 * holding success and, on failure, an error message. It finishes when the quiet period passes, or
 * when the timeout, invalid CSS or a fan-out limit ends it.
 */
using Newtonsoft.Json;

namespace Talletix.Scripting;

internal static class ShadowDomReadinessScript {
    /// <summary>
    /// The first selector runs against the document and each later one inside shadow roots, so two
    /// entries is the smallest path that crosses one shadow boundary.
    /// </summary>
    internal const int MinimumPathEntries = 2;
    internal const int MaximumPathEntries = 16;
    /// <summary>
    /// Compared against the trimmed selector, so surrounding whitespace does not count toward it.
    /// </summary>
    internal const int MaximumSelectorLength = 512;
    /// <summary>
    /// Embedded as the script's fan-out limit: a path step whose distinct matches exceed it ends
    /// the wait at once with a failure naming that step, so 128 matches pass and 129 fail.
    /// </summary>
    internal const int MaximumMatchesPerStep = 128;

    /// <summary>
    /// Caps distinct MutationObserver targets, which are the document root plus every host, shadow
    /// root and match collected by a probe; the 513th distinct target fails the wait instead of
    /// attaching more observers.
    /// </summary>
    private const int MaximumObserverTargets = 512;
    /// <summary>
    /// Delay before retrying after a failed probe, and the longest wait between checks while a
    /// found marker counts down its quiet period; a mutation instead schedules a zero-delay probe,
    /// which replaces a pending delayed one, while further zero-delay requests coalesce into the
    /// one already pending.
    /// </summary>
    private const int PollIntervalMs = 50;

    /// <summary>
    /// Returns false with an empty array and a message naming the first bad entry, or true with
    /// every entry trimmed and a null error; for example [" my-app ", "#panel"] becomes ["my-app",
    /// "#panel"].
    /// </summary>
    internal static bool TryNormalizePath(IReadOnlyList<string> shadowPath, out string[] normalizedPath, out string error) {
        // Both outs are set up front so every return path leaves them assigned, with the failure
        // defaults unless overwritten.
        normalizedPath = Array.Empty<string>();
        error = null;
        if (shadowPath == null) {
            error = "Shadow path is required.";
            return false;
        }

        // The count is checked before allocating, so a list of 1 or 17 entries fails without
        // inspecting any selector.
        var count = shadowPath.Count;
        if (count < MinimumPathEntries || count > MaximumPathEntries) {
            error = $"Shadow path must contain between {MinimumPathEntries} and {MaximumPathEntries} CSS selectors.";
            return false;
        }

        normalizedPath = new string[shadowPath.Count];
        for (var index = 0; index < shadowPath.Count; index++) {
            // A null entry becomes null through the conditional access and is rejected by the
            // blank check below, like an all-whitespace one.
            var selector = shadowPath[index]?.Trim();
            if (string.IsNullOrWhiteSpace(selector)) {
                // Resetting the out array means a caller never receives a partly filled path after
                // a failure.
                normalizedPath = Array.Empty<string>();
                // The message uses the zero-based index, matching the shadowPath[index] form the
                // script uses in its own errors.
                error = $"Shadow path entry {index} must be a non-blank CSS selector.";
                return false;
            }

            // Length is measured after trimming: 520 characters of which 10 are leading spaces
            // passes as 510.
            if (selector.Length > MaximumSelectorLength) {
                normalizedPath = Array.Empty<string>();
                error = $"Shadow path entry {index} exceeds {MaximumSelectorLength} characters.";
                return false;
            }

            normalizedPath[index] = selector;
        }

        // Reached only when every entry passed, so normalizedPath holds exactly shadowPath.Count
        // trimmed selectors.
        return true;
    }

    /// <summary>
    /// Accepts any selector list, not only a normalized one, because it normalizes again and throws
    /// ArgumentException with the same message TryNormalizePath would report; the timing checks
    /// follow only after the path is accepted.
    /// </summary>
    internal static string Build(IReadOnlyList<string> normalizedPath, int timeoutMs, int quietPeriodMs) {
        // The out array steps, not the argument, is what gets embedded, so untrimmed input reaches
        // the script trimmed.
        if (!TryNormalizePath(normalizedPath, out var steps, out var error)) {
            throw new ArgumentException(error, nameof(normalizedPath));
        }
        // The timeout drives both a one-shot timer and a deadline that every probe checks; when
        // either ends the wait, describeTimeout reports the number of stability resets if any
        // occurred, and otherwise the kind of the last failed probe, such as no document match or
        // a missing open shadow root.
        if (timeoutMs <= 0) {
            throw new ArgumentOutOfRangeException(nameof(timeoutMs), "Timeout must be greater than zero.");
        }
        // A quiet period of 0 lets the first complete snapshot succeed immediately; otherwise
        // success needs the same elements at every level and the same shadow roots for
        // quietPeriodMs, and any mutation under the final-level matches restarts the clock. With
        // 200 ms and a marker found at t=0, probes run about every 50 ms until the elapsed time
        // reaches 200.
        if (quietPeriodMs < 0 || quietPeriodMs > timeoutMs) {
            throw new ArgumentOutOfRangeException(nameof(quietPeriodMs), "Quiet period must be non-negative and no greater than the timeout.");
        }

        // Serializing the trimmed selectors gives a JavaScript array literal in which quotes,
        // backslashes and line breaks stay escaped inside the string values.
        var selectorJson = JsonConvert.SerializeObject(steps);
        // Before any waiting, the script runs each selector once against the document for the
        // first entry or a detached open shadow root for the rest, so malformed CSS resolves at
        // once with the error's name. Each probe then rebuilds the path; a disconnected host, a
        // host without an open shadowRoot or an empty step records that failure kind and retries
        // after the poll interval. It re-points MutationObservers at the document root plus every
        // host, root and match reached, rebuilding them only when that target list changes.
        return $$"""
            return new Promise((resolve) => {
                const shadowPath = {{selectorJson}};
                const timeoutMs = {{timeoutMs}};
                const quietPeriod = {{quietPeriodMs}};
                const fanOutLimit = {{MaximumMatchesPerStep}};
                const observerTargetLimit = {{MaximumObserverTargets}};
                const pollInterval = {{PollIntervalMs}};
                const deadlineAt = Date.now() + timeoutMs;
                let finished = false;
                let deadlineTimer = null;
                let probeTimer = null;
                let probeTimerDelay = null;
                let stabilityMutationPending = false;
                let observers = [];
                let observedTargets = [];
                let observedStabilityTargets = new Set();
                let stableSnapshot = null;
                let stableSince = 0;
                let replacementResets = 0;
                let lastFailure = { kind: 'overall_timeout' };

                const sameSequence = (left, right) => {
                    if (!left || !right || left.length !== right.length) return false;
                    for (let index = 0; index < left.length; index++) {
                        if (left[index] !== right[index]) return false;
                    }
                    return true;
                };

                const sameSnapshot = (left, right) => {
                    if (!left || !right || left.levels.length !== right.levels.length) return false;
                    if (!sameSequence(left.roots, right.roots)) return false;
                    for (let index = 0; index < left.levels.length; index++) {
                        if (!sameSequence(left.levels[index], right.levels[index])) return false;
                    }
                    return true;
                };

                const disconnectObservers = () => {
                    for (const observer of observers) observer.disconnect();
                    observers = [];
                    observedTargets = [];
                    observedStabilityTargets = new Set();
                };

                const cleanup = () => {
                    if (deadlineTimer) clearTimeout(deadlineTimer);
                    if (probeTimer) clearTimeout(probeTimer);
                    deadlineTimer = null;
                    probeTimer = null;
                    disconnectObservers();
                };

                const done = (success, error) => {
                    if (finished) return;
                    finished = true;
                    cleanup();
                    resolve(JSON.stringify({ success, error: error || undefined }));
                };

                const invalidCss = (index, error) => {
                    const name = error && typeof error.name === 'string' ? error.name.slice(0, 80) : 'SyntaxError';
                    done(false, `Invalid CSS at shadowPath[${index}] (${name}).`);
                };

                const failFanOut = (index) => {
                    done(false, `Shadow path match fan-out exceeded the hard limit of ${fanOutLimit} at shadowPath[${index}].`);
                };

                const uniqueTargets = (targets) => {
                    const unique = [];
                    const seen = new Set();
                    for (const target of targets) {
                        if (!target || seen.has(target)) continue;
                        seen.add(target);
                        unique.push(target);
                        if (unique.length > observerTargetLimit) {
                            done(false, `Shadow readiness observer target fan-out exceeded the hard limit of ${observerTargetLimit}.`);
                            return null;
                        }
                    }
                    return unique;
                };

                let probe = null;
                const scheduleProbe = (delay, resetStability) => {
                    if (finished) return;
                    stabilityMutationPending = stabilityMutationPending || resetStability;
                    if (probeTimer) {
                        if (delay > 0 || probeTimerDelay === 0) return;
                        clearTimeout(probeTimer);
                    }
                    probeTimerDelay = delay;
                    probeTimer = setTimeout(() => {
                        probeTimer = null;
                        probeTimerDelay = null;
                        const resetForObservedMutation = stabilityMutationPending;
                        stabilityMutationPending = false;
                        probe(resetForObservedMutation);
                    }, delay);
                };

                const setObservedTargets = (targets, stabilityTargets) => {
                    const documentRoot = document.documentElement || document;
                    const nextTargets = uniqueTargets([documentRoot, ...targets]);
                    if (!nextTargets || finished) return;
                    const nextStabilityTargets = new Set(stabilityTargets);
                    const sameStabilityTargets = sameSequence(
                        observedTargets.filter(target => observedStabilityTargets.has(target)),
                        nextTargets.filter(target => nextStabilityTargets.has(target)));
                    if (sameSequence(observedTargets, nextTargets) && sameStabilityTargets) return;

                    disconnectObservers();
                    observedTargets = nextTargets;
                    observedStabilityTargets = nextStabilityTargets;
                    for (const target of observedTargets) {
                        const resetStability = observedStabilityTargets.has(target);
                        const observer = new MutationObserver(() => scheduleProbe(0, resetStability));
                        observer.observe(target, {
                            childList: true,
                            subtree: true,
                            attributes: true,
                            characterData: true
                        });
                        observers.push(observer);
                    }
                };

                const buildSnapshot = () => {
                    const levels = [];
                    const roots = [];
                    const observationTargets = [];
                    let current;
                    try {
                        current = Array.from(document.querySelectorAll(shadowPath[0]));
                    } catch (error) {
                        invalidCss(0, error);
                        return null;
                    }

                    if (current.length > fanOutLimit) {
                        failFanOut(0);
                        return null;
                    }
                    if (current.length === 0) {
                        return {
                            success: false,
                            failure: { kind: 'document_no_match', index: 0 },
                            observationTargets
                        };
                    }
                    levels.push(current);
                    observationTargets.push(...current);

                    for (let index = 1; index < shadowPath.length; index++) {
                        const stepRoots = [];
                        for (const host of current) {
                            if (!host.isConnected) {
                                return {
                                    success: false,
                                    failure: { kind: 'replaced', index: index - 1 },
                                    observationTargets
                                };
                            }
                            const root = host.shadowRoot;
                            if (!root) {
                                return {
                                    success: false,
                                    failure: { kind: 'missing_open_root', index: index - 1, nextIndex: index },
                                    observationTargets
                                };
                            }
                            stepRoots.push(root);
                            roots.push(root);
                            observationTargets.push(root);
                        }

                        const seen = new Set();
                        const next = [];
                        for (const root of stepRoots) {
                            let matches;
                            try {
                                matches = root.querySelectorAll(shadowPath[index]);
                            } catch (error) {
                                invalidCss(index, error);
                                return null;
                            }
                            for (const match of matches) {
                                if (seen.has(match)) continue;
                                seen.add(match);
                                next.push(match);
                                if (next.length > fanOutLimit) {
                                    failFanOut(index);
                                    return null;
                                }
                            }
                        }

                        if (next.length === 0) {
                            return {
                                success: false,
                                failure: { kind: 'inner_no_match', index },
                                observationTargets
                            };
                        }
                        levels.push(next);
                        observationTargets.push(...next);
                        current = next;
                    }

                    for (const level of levels) {
                        if (level.some(element => !element.isConnected)) {
                            return {
                                success: false,
                                failure: { kind: 'replaced', index: shadowPath.length - 1 },
                                observationTargets
                            };
                        }
                    }

                    return {
                        success: true,
                        snapshot: { levels, roots },
                        observationTargets,
                        stabilityTargets: current
                    };
                };

                const describeTimeout = () => {
                    if (replacementResets > 0) {
                        return `Timeout after ${timeoutMs}ms: the final shadow-path marker or an upstream host/root was repeatedly replaced or disconnected (${replacementResets} stability resets).`;
                    }
                    switch (lastFailure.kind) {
                        case 'document_no_match':
                            return `Timeout after ${timeoutMs}ms: no match for the document-level selector at shadowPath[0].`;
                        case 'missing_open_root':
                            return `Timeout after ${timeoutMs}ms: a match at shadowPath[${lastFailure.index}] had no accessible open shadow root required for shadowPath[${lastFailure.nextIndex}]; closed roots are inaccessible.`;
                        case 'inner_no_match':
                            return `Timeout after ${timeoutMs}ms: no match inside the available open shadow roots for the selector at shadowPath[${lastFailure.index}].`;
                        case 'unstable':
                            return `Timeout after ${timeoutMs}ms: the final shadow-path marker was found but did not remain stable for ${quietPeriod}ms.`;
                        case 'replaced':
                            return `Timeout after ${timeoutMs}ms: a shadow-path host, root, or final marker was replaced or disconnected.`;
                        default:
                            return `Overall timeout after ${timeoutMs}ms while waiting for shadow readiness.`;
                    }
                };

                // Validate every selector synchronously in its authored query context so
                // malformed CSS fails before waiting for upstream hosts to appear.
                const validationHost = document.createElement('div');
                const validationRoot = validationHost.attachShadow({ mode: 'open' });
                for (let index = 0; index < shadowPath.length; index++) {
                    try {
                        (index === 0 ? document : validationRoot).querySelector(shadowPath[index]);
                    } catch (error) {
                        invalidCss(index, error);
                        return;
                    }
                }

                probe = (resetForObservedMutation) => {
                    if (finished) return;
                    if (Date.now() >= deadlineAt) {
                        done(false, describeTimeout());
                        return;
                    }

                    if (resetForObservedMutation && stableSnapshot) {
                        stableSince = Date.now();
                        lastFailure = { kind: 'unstable' };
                    }

                    const result = buildSnapshot();
                    if (!result || finished) return;
                    setObservedTargets(result.observationTargets, result.stabilityTargets || []);
                    if (finished) return;

                    if (!result.success) {
                        if (stableSnapshot) replacementResets++;
                        stableSnapshot = null;
                        stableSince = 0;
                        lastFailure = result.failure;
                        scheduleProbe(pollInterval, false);
                        return;
                    }

                    if (!stableSnapshot || !sameSnapshot(stableSnapshot, result.snapshot)) {
                        if (stableSnapshot) replacementResets++;
                        stableSnapshot = result.snapshot;
                        stableSince = Date.now();
                        lastFailure = { kind: 'unstable' };
                    }

                    const quietElapsed = Date.now() - stableSince;
                    if (quietElapsed >= quietPeriod) {
                        done(true);
                        return;
                    }

                    scheduleProbe(Math.min(pollInterval, Math.max(1, quietPeriod - quietElapsed)), false);
                };

                deadlineTimer = setTimeout(() => done(false, describeTimeout()), timeoutMs);
                probe(false);
            });
            """;
    }
}
