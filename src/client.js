// The page script that TouhouNCM injects into the client's main page. It reads what the page plays
// (its first audio/video element, navigator.mediaSession.metadata and the element's text tracks),
// drives the host's own controls found by their titles, and adds a small panel for the update row
// and the character test. window.__vallatroImmersive holds what the native side calls; the page
// wakes the native side through the binding window.__vallatroNcmImmersiveNativeWake while it is
// connected. A second injection replaces the first. The caption look values mean what
// DesktopCaptionForm's header says.
(() => {
  window.__vallatroImmersive?.destroy?.();
  const wake = payload => window.__vallatroNcmImmersiveNativeWake?.(payload);
  const media = () => document.querySelector('audio, video');
  const control = title => document.querySelector(`[title="${title}"]`);
  const hash = text => { let value = 5381; for (let i = 0; i < text.length; i++) value = (value * 33 + text.charCodeAt(i)) | 0; return (value >>> 0).toString(36); };
  const hex = rgb => '#' + rgb.map(v => Math.round(Math.max(0, Math.min(255, v))).toString(16).padStart(2, '0')).join('');
  const mix = (from, to, amount) => from.map((v, i) => v + (to[i] - v) * amount);
  const defaultPalette = { id: 'default', background: '#121b29', foreground: '#f7f9ff', muted: '#c0d0e5', accent: '#7cc4ff', accentText: '#0b1a2a' };
  const characters = [{ name: 'reimu', label: '博丽灵梦' }, { name: 'marisa', label: '雾雨魔理沙' }];
  let artworks = new Map(), wordCache = new WeakMap(), locked = false, updateCommand = '', updateState = { state: 'portable', tag: '' };
  let session = '', counter = 0, queue = [], pending = new Map(), card = null;

  const metadata = () => navigator.mediaSession?.metadata || null;
  const largest = meta => (meta?.artwork || []).reduce((best, item) => {
    const size = Math.max(0, ...String(item.sizes || '').split(/\s+/).map(part => parseInt(part, 10) || 0));
    return !best || size > best.size ? { src: item.src, size } : best;
  }, null)?.src;

  // Colours of the artwork, drawn small: the average darkened for the background, the most vivid
  // pixel lightened for the accent.
  function paletteOf(image, id) {
    const canvas = document.createElement('canvas'); canvas.width = canvas.height = 16;
    const g = canvas.getContext('2d'); g.drawImage(image, 0, 0, 16, 16);
    const data = g.getImageData(0, 0, 16, 16).data, sum = [0, 0, 0]; let accent = [124, 196, 255], best = -1;
    for (let i = 0; i < data.length; i += 4) {
      const pixel = [data[i], data[i + 1], data[i + 2]], max = Math.max(...pixel), score = (max - Math.min(...pixel)) * max;
      pixel.forEach((v, n) => sum[n] += v);
      if (score > best) { best = score; accent = pixel; }
    }
    const average = sum.map(v => v / (data.length / 4)), light = mix(accent, [255, 255, 255], 0.3);
    return { id, background: hex(mix(average, [0, 0, 0], 0.72)), foreground: '#f7f9ff', muted: hex(mix(average, [255, 255, 255], 0.65)),
      accent: hex(light), accentText: 0.299 * light[0] + 0.587 * light[1] + 0.114 * light[2] > 150 ? '#141414' : '#ffffff' };
  }

  // One entry an artwork address; its PNG is drawn through a canvas once the image has loaded.
  function artworkOf(src) {
    if (!src) return null;
    let entry = artworks.get(src);
    if (!entry) {
      if (artworks.size > 8) artworks.clear();
      entry = { key: 'art-' + hash(src) + '-' + src.length, palette: null, png: null, loading: false, failed: false };
      artworks.set(src, entry);
    }
    if (!entry.png && !entry.loading && !entry.failed) {
      entry.loading = true;
      const image = new Image();
      image.crossOrigin = 'anonymous';
      image.onload = () => {
        entry.loading = false;
        try {
          const canvas = document.createElement('canvas'), size = Math.min(256, image.naturalWidth || 256);
          canvas.width = canvas.height = size;
          canvas.getContext('2d').drawImage(image, 0, 0, size, size);
          entry.palette = entry.palette || paletteOf(image, entry.key);
          entry.png = canvas.toDataURL('image/png').split(',')[1];
        } catch (error) { entry.failed = true; }
      };
      image.onerror = () => { entry.loading = false; entry.failed = true; };
      image.src = src;
    }
    return entry;
  }
  const palette = () => artworkOf(largest(metadata()))?.palette || defaultPalette;

  const plain = text => text.replace(/<[^>]*>/g, '').replace(/&lt;/g, '<').replace(/&gt;/g, '>').replace(/&nbsp;/g, ' ').replace(/&amp;/g, '&').replace(/\s*\n\s*/g, ' ');
  const clock = text => text.split(':').reduce((total, part) => total * 60 + parseFloat(part), 0) * 1000;
  // A cue's words, split at its WebVTT inline timestamps; each lasts until the next one starts.
  function wordsOf(cue) {
    let words = wordCache.get(cue);
    if (words) return words;
    const parts = cue.text.split(/<((?:\d+:)?\d{2}:\d{2}\.\d{3})>/);
    words = [];
    for (let i = 0; i < parts.length; i += 2) {
      const text = plain(parts[i]);
      if (text) words.push({ text, startMs: i ? clock(parts[i - 1]) : cue.startTime * 1000, durationMs: 0 });
    }
    words.forEach((word, i) => word.durationMs = Math.max(0, (i + 1 < words.length ? words[i + 1].startMs : cue.endTime * 1000) - word.startMs));
    words.timed = parts.length > 1;
    wordCache.set(cue, words);
    return words;
  }

  const panel = document.createElement('section');
  panel.id = 'vallatro-immersive-panel';
  panel.style.cssText = 'position:fixed;right:16px;bottom:16px;z-index:2147483647;max-width:520px;padding:10px 12px;border-radius:8px;background:rgba(18,27,41,.94);color:#f7f9ff;font:13px/1.6 "Microsoft YaHei UI",sans-serif;box-shadow:0 4px 18px rgba(0,0,0,.4)';
  panel.innerHTML = '<div data-row="updates"><span data-text></span> <span data-commands></span></div>' +
    '<div data-row="character" hidden><button data-action="test">角色测试</button> <button data-action="save" disabled>保存图片</button> <span data-outcome></span><div data-card></div></div>';
  const part = name => panel.querySelector(`[data-${name}]`);
  const updateTexts = { portable: '便携版不检查更新', idle: 'TouhouNCM 更新', downloading: '正在下载更新…', current: '已是最新版本', ready: '新版本 {tag} 已下载，退出网易云后安装', error: '更新失败，请重试' };
  const updateCommands = { idle: ['download', 'download-mirror'], current: ['download', 'download-mirror'], error: ['download', 'download-mirror'], downloading: ['cancel'], ready: ['cancel'] };
  const commandLabels = { download: '从 GitHub 下载', 'download-mirror': '从镜像下载', cancel: '取消' };
  function renderUpdates() {
    part('text').textContent = (updateTexts[updateState.state] || updateState.state).replace('{tag}', updateState.tag || '');
    part('commands').replaceChildren(...(updateCommands[updateState.state] || []).map(command => {
      const button = document.createElement('button');
      button.dataset.command = command; button.textContent = commandLabels[command];
      return button;
    }));
  }
  const outcome = text => part('outcome').textContent = text;

  function request(item, settle) {
    if (!session) return;
    const entry = { ...item, id: session + ':' + (++counter), settle };
    queue.push(entry); pending.set(entry.id, entry);
    wake(session);
  }

  // 角色测试: the track picks a character, whose portrait the native side reads from the exe.
  function characterTest() {
    const meta = metadata(), title = meta?.title || '', artist = meta?.artist || '';
    const character = characters[parseInt(hash(title + '\n' + artist), 36) % characters.length];
    outcome('正在读取角色图片…');
    request({ kind: 'portrait', resource: `character-art.${character.name}.png` }, result => {
      if (!result?.dataUrl) { outcome(result?.error || '角色图片读取失败。'); return; }
      const image = new Image();
      image.onload = () => { drawCard(image, character, title, artist); outcome(''); };
      image.onerror = () => outcome('角色图片无法显示。');
      image.src = result.dataUrl;
    });
  }

  function drawCard(portrait, character, title, artist) {
    const colors = palette(), canvas = document.createElement('canvas');
    canvas.width = 480; canvas.height = 270;
    const g = canvas.getContext('2d');
    g.fillStyle = colors.background; g.fillRect(0, 0, 480, 270);
    g.fillStyle = colors.accent; g.fillRect(0, 0, 480, 6);
    g.drawImage(portrait, 24, 35, 200, 200);
    g.fillStyle = colors.muted; g.font = '16px "Microsoft YaHei UI", sans-serif'; g.fillText('你的东方角色是', 248, 80);
    g.fillStyle = colors.foreground; g.font = 'bold 30px "Microsoft YaHei UI", sans-serif'; g.fillText(character.label, 248, 124);
    g.fillStyle = colors.muted; g.font = '15px "Microsoft YaHei UI", sans-serif';
    g.fillText(title, 248, 180, 210); g.fillText(artist, 248, 204, 210);
    canvas.style.cssText = 'display:block;width:240px;margin-top:6px;border-radius:4px';
    card = { canvas, character };
    part('card').replaceChildren(canvas);
    part('action="save"').disabled = false;
  }

  // 保存图片: the card goes to the native side as base64 chunks, which it checks and saves.
  function saveCard() {
    if (!card) return;
    const data = card.canvas.toDataURL('image/png').split(',')[1];
    outcome('正在保存…');
    request({ kind: 'png', fileName: `TouhouNCM-${card.character.name}.png`, length: data.length, data }, result => {
      outcome(result?.ok ? '图片已保存。' : result?.cancelled ? '已取消保存。' : result?.error || '保存失败。');
    });
  }

  panel.addEventListener('click', event => {
    const button = event.target.closest('button');
    if (!button || button.disabled) return;
    if (button.dataset.command) { updateCommand = button.dataset.command; wake('updates'); }
    else if (button.dataset.action === 'test') characterTest();
    else if (button.dataset.action === 'save') saveCard();
  });
  document.body.appendChild(panel);
  renderUpdates();

  window.__vallatroImmersive = {
    destroy() {
      panel.remove();
      queue = []; pending.clear(); artworks.clear(); card = null;
      delete window.__vallatroImmersive;
      return true;
    },

    miniSnapshot(artworkKey) {
      const element = media(), meta = metadata();
      if (!element || !meta || !(element.currentSrc || element.src)) return null;
      const art = artworkOf(largest(meta)), known = !!art && (!!art.png || art.key === artworkKey);
      const track = { title: meta.title || '', artist: meta.artist || '', position: Math.round(element.currentTime * 1000),
        duration: Math.round((isFinite(element.duration) ? element.duration : 0) * 1000), playing: !element.paused && !element.ended,
        artworkKey: known ? art.key : '', palette: art?.palette || defaultPalette };
      if (known && art.key !== artworkKey) track.artwork = art.png;
      return JSON.stringify(track);
    },

    miniAction(command, value) {
      const element = media();
      if (command === 'play') {
        if (!element) return false;
        if (element.paused) element.play()?.catch(() => {}); else element.pause();
        return true;
      }
      if (command === 'seek') {
        if (!element || !isFinite(value)) return false;
        element.currentTime = Math.max(0, value / 1000);
        return true;
      }
      const target = control({ previous: '上一首', next: '下一首', restore: '恢复主界面', close: '关闭迷你播放器' }[command]);
      if (!target) return false;
      target.click();
      return true;
    },

    desktopCaption(key) {
      const element = media(), lyrics = element?.textTracks?.[0];
      if (!lyrics || lyrics.mode === 'disabled') return 'null';
      for (const track of element.textTracks) if (track.mode === 'showing') track.mode = 'hidden';
      const meta = metadata(), identity = (element.currentSrc || element.src) + '#' + (meta?.title || '');
      const position = element.currentTime * 1000, cues = lyrics.cues ? [...lyrics.cues] : [];
      let index = -1;
      cues.forEach((cue, i) => { if (cue.startTime * 1000 <= position) index = i; });
      const colors = palette();
      const look = { font: 'Microsoft YaHei UI', fontSize: 32, translationFontSize: 22, captionScale: 1, composition: 'stacked', lineMode: 2, alignment: 1,
        color: [colors.accent, '#ffffff'], outline: ['#1a1a1a'], outlineEnabled: null, background: null, palette: colors };
      if (element.seeking || element.readyState < 2 || index < 0) return JSON.stringify({ status: 'transient', identity, locked, ...look });
      const cue = cues[index], words = wordsOf(cue), next = cues[index + 1], startMs = cue.startTime * 1000, endMs = cue.endTime * 1000;
      const translated = [...(element.textTracks[1]?.cues || [])].find(item => item.startTime <= cue.startTime + 0.05 && item.endTime > cue.startTime);
      return JSON.stringify({ status: 'settled', identity, key: identity + '@' + index + ':' + startMs, text: words.map(word => word.text).join(''),
        words, word: words.timed, translation: translated ? plain(translated.text) : next ? plain(next.text) : '', secondaryIsNext: !translated,
        startMs, endMs, positionMs: position, rate: element.playbackRate, playing: !element.paused && !element.ended,
        interpolationMs: Math.max(0, Math.min(1000, endMs - position)), locked, ...look });
    },

    desktopAction(command) {
      if (command === 'lock' || command === 'unlock') { locked = command === 'lock'; return true; }
      const target = command === 'close' && control('关闭桌面歌词');
      if (!target) return false;
      target.click();
      return true;
    },

    updates: {
      nativeSync(snapshot) {
        if (snapshot) { updateState = snapshot; renderUpdates(); }
        const command = updateCommand;
        updateCommand = '';
        return command;
      }
    },

    characterExportReady(value) {
      if ((value || '') === session) return;
      session = value || '';
      queue = []; pending.clear();
      part('row="character"').hidden = !session;
    },

    characterExportTake() {
      const entry = queue.shift();
      if (!entry) return null;
      return entry.kind === 'portrait' ? { kind: entry.kind, id: entry.id, resource: entry.resource }
        : { kind: entry.kind, id: entry.id, fileName: entry.fileName, length: entry.length };
    },

    characterExportChunk(id, offset) {
      return pending.get(id)?.data?.substr(offset, 65536) ?? '';
    },

    characterExportFinish(id, result) {
      const entry = pending.get(id);
      if (!entry) return false;
      pending.delete(id);
      queue = queue.filter(item => item !== entry);
      entry.settle(result);
      return true;
    },

    reclaimNativeStyleCache() {
      artworks.forEach(entry => { entry.png = null; });
      wordCache = new WeakMap();
      return true;
    }
  };
  wake('ready');
  return 'ready';
})()
