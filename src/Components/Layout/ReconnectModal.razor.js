// The reconnect dialog (ReconnectModal.razor.cs): the Blazor template's reconnect behaviour, plus a
// way home for a guest whose host can't be reached: a countdown to their own Brinobex (data-home).

const modal = document.getElementById("components-reconnect-modal");
const homeNote = document.getElementById("components-home-note");
const homeButton = document.getElementById("components-home-button");
const secondsToHome = document.getElementById("components-seconds-to-home");
const home = modal.hasAttribute("data-guest") ? modal.getAttribute("data-home") : null;
const homeWait = 15;
let countdown = null;

modal.addEventListener("components-reconnect-state-changed", e => {
    const state = e.detail.state;
    if (state === "show") {
        if (!modal.open) modal.showModal();
    } else if (state === "hide") {
        stopHome();
        modal.close();
    } else if (state === "failed") {
        document.addEventListener("visibilitychange", retryWhenVisible);
        startHome();
    } else if (state === "rejected") {
        location.reload();
    }
});
document.getElementById("components-reconnect-button").addEventListener("click", retry);
document.getElementById("components-resume-button").addEventListener("click", resume);
homeButton.addEventListener("click", goHome);

// Blazor.reconnect() gives true (back), false (the server answered but the circuit is gone) or
// throws (the server can't be reached).
async function retry() {
    document.removeEventListener("visibilitychange", retryWhenVisible);
    stopHome();
    try {
        if (!await Blazor.reconnect()) {
            if (await Blazor.resumeCircuit()) modal.close();
            else location.reload();
        }
    } catch {
        document.addEventListener("visibilitychange", retryWhenVisible);
        startHome();
    }
}

async function resume() {
    try {
        if (!await Blazor.resumeCircuit()) location.reload();
    } catch {
        modal.classList.replace("components-reconnect-paused", "components-reconnect-resume-failed");
    }
}

async function retryWhenVisible() {
    if (document.visibilityState === "visible") await retry();
}

function startHome() {
    if (!home || countdown) return;
    let left = homeWait;
    secondsToHome.textContent = left;
    homeNote.hidden = homeButton.hidden = false;
    countdown = setInterval(() => {
        secondsToHome.textContent = --left;
        if (left <= 0) goHome();
    }, 1000);
}

function stopHome() {
    clearInterval(countdown);
    countdown = null;
    homeNote.hidden = homeButton.hidden = true;
}

function goHome() {
    clearInterval(countdown);
    if (home) location.assign(home);
}
