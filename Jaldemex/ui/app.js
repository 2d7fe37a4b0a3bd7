// Messages from the host window.
window.chrome.webview.addEventListener('message', event => {
  if (event.data.type === 'visibility') window.cinematic.setActive(event.data.active);
});

// Each button hands its command, with its game and kind, to the host window.
document.querySelectorAll('[data-command]').forEach(button => button.addEventListener('click', () => {
  window.chrome.webview.postMessage({ type: button.dataset.command, game: button.dataset.game, kind: button.dataset.kind });
}));
