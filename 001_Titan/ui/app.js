// Messages from the host window.
window.chrome.webview.addEventListener('message', event => {
  if (event.data.type === 'visibility') window.cinematic.setActive(event.data.active);
});
