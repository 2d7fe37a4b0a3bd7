// The opening counts its time only while the host says the window is visible, keeps the seconds
// played in data-elapsed, and hides itself once it has run its length or is skipped.
(() => {
  const opening = document.querySelector('.opening');
  const length = 6;
  let active = false;
  let elapsed = 0;
  let last = null;

  function frame(now) {
    if (opening.hidden) return;
    if (active && last !== null) elapsed += (now - last) / 1000;
    last = active ? now : null;
    opening.dataset.elapsed = elapsed.toFixed(2);
    opening.style.setProperty('--progress', Math.min(elapsed / length, 1));
    if (elapsed >= length) opening.hidden = true;
    else requestAnimationFrame(frame);
  }

  document.querySelector('.skip-cinema').addEventListener('click', () => { opening.hidden = true; });
  window.cinematic = { setActive: value => { active = value; } };
  requestAnimationFrame(frame);
})();
