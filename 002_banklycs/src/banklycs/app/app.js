'use strict';
// Banklycs Studio Console: talks only to the engine's JSON API on the same origin.

const $ = (id) => document.getElementById(id);
const INJECT = { 'X-Banklycs-Inject': '1' };
const setlist = []; // { filename, title, style }
const edited = {}; // filename -> raw text edited in this page
let current = null; // song whose lyrics are shown

function el(tag, text) {
  const node = document.createElement(tag);
  if (text !== undefined) node.textContent = text;
  return node;
}

function button(text, onClick) {
  const node = el('button', text);
  node.type = 'button';
  node.addEventListener('click', guard(onClick));
  return node;
}

function say(text, isError) {
  $('message').textContent = text;
  $('message').className = isError ? 'error' : '';
}

// Errors from the API are problem+json: their detail is shown. Answers that carry
// a message (inject, playlist delete) are handed back to the caller even when not 2xx.
async function api(path, options) {
  const res = await fetch(path, options);
  const body = await res.json().catch(() => ({}));
  if (!res.ok && !body.message) throw new Error(body.detail || `HTTP ${res.status}`);
  return body;
}

function post(path, data, headers) {
  return api(path, {
    method: 'POST',
    headers: { 'Content-Type': 'application/json', ...headers },
    body: JSON.stringify(data ?? {})
  });
}

function guard(action) {
  return async (event) => {
    if (event && event.type === 'submit') event.preventDefault();
    try { await action(event); } catch (err) { say('Gagal: ' + err.message, true); }
  };
}

async function loadStatus() {
  const s = await api('/api/status');
  $('status').textContent = `${s.song_count} lagu di katalog · ${s.pro_count} presentasi di Banks · ` +
    `ProPresenter: ${s.propresenter_dir || 'tidak terdeteksi'} · Aplikasi v${s.app_version} · ` +
    `Database ${s.local_db_version || '(versi tidak diketahui)'}`;
  $('status-hint').hidden = !s.updated_externally;
}

async function search() {
  const params = new URLSearchParams({ q: $('q').value, category: $('category').value, limit: '100' });
  const r = await api('/api/songs?' + params);
  $('search-info').textContent = `${r.count} ditampilkan dari ${r.filtered_total} lagu yang cocok (katalog: ${r.total}).`;
  $('results').replaceChildren(...r.items.map((song) => {
    const li = el('li');
    li.append(button(`${song.title}${song.artist ? ' - ' + song.artist : ''} [${song.category}]`, () => showLyrics(song)),
      ' ', button('+ Setlist', () => addToSetlist(song)));
    return li;
  }));
}

async function showLyrics(song) {
  const l = await api('/api/lyrics?file=' + encodeURIComponent(song.filename));
  current = { filename: song.filename, title: l.title };
  $('lyrics-title').textContent = l.title;
  $('lyrics').replaceChildren(...l.groups.map((group) => {
    const div = el('div');
    div.append(el('h3', group.header), ...group.slides.map((slide) => el('p', slide.join('\n'))));
    return div;
  }));
  $('raw').value = edited[song.filename] ?? l.raw;
  $('raw').disabled = false;
  $('add-current').disabled = false;
}

function addToSetlist(song) {
  if (!setlist.some((item) => item.filename === song.filename))
    setlist.push({ filename: song.filename, title: song.title, style: 'praise' });
  renderSetlist();
}

function renderSetlist() {
  $('setlist').replaceChildren(...setlist.map((item, index) => {
    const li = el('li', item.title + ' ');
    const style = el('select');
    style.append(new Option('Praise', 'praise'), new Option('Worship', 'worship'));
    style.value = item.style;
    style.addEventListener('change', () => { item.style = style.value; });
    li.append(style, ' ', button('Hapus', () => { setlist.splice(index, 1); renderSetlist(); }));
    return li;
  }));
}

async function inject() {
  if (setlist.length === 0) return say('Setlist masih kosong.', true);
  const songs = setlist.map((item) => item.filename);
  const r = await post('/api/inject', {
    songs,
    name: $('playlist-name').value.trim() || null,
    styles: Object.fromEntries(setlist.map((item) => [item.filename, item.style])),
    contents: Object.fromEntries(songs.filter((f) => f in edited).map((f) => [f, edited[f]]))
  }, INJECT);
  const lines = [r.message];
  if (r.preserved && r.preserved.length) lines.push('Dilewati (sudah diedit di ProPresenter): ' + r.preserved.join(', '));
  if (r.failed && r.failed.length) lines.push('Gagal: ' + r.failed.join(', '));
  $('inject-result').textContent = lines.join('\n');
  await loadStatus();
}

async function deletePlaylist() {
  const r = await post('/api/playlist/delete', { name: $('delete-name').value.trim() }, INJECT);
  say(r.message, !r.ok);
}

async function loadThemes() {
  const t = await api('/api/themes');
  $('themes').replaceChildren(...t.items.map((item) => {
    const li = el('li');
    li.append(button((item.slide_name === t.active ? '✔ ' : '') + item.label, async () => {
      const r = await post('/api/themes/select', { slide_name: item.slide_name });
      say(`Slide aktif: ${r.slide}`);
      await loadThemes();
    }));
    return li;
  }));
  const has = (flag) => (flag ? 'terpasang' : 'belum terpasang');
  $('fonts').textContent = `Font CMGSans-Bold ${has(t.has_cmg)} · TimesNewNormal ${has(t.has_times_new_normal)} · ` +
    `Times ${has(t.has_times_normal)} · Arial ${has(t.has_arial)}`;
}

const SETTINGS = ['app_auto_check', 'db_auto_check', 'protect_user_edits'];

async function loadSettings() {
  const s = await api('/api/settings');
  SETTINGS.forEach((key) => { $(key).checked = s[key]; });
}

async function saveSettings() {
  await post('/api/settings', Object.fromEntries(SETTINGS.map((key) => [key, $(key).checked])));
  say('Pengaturan disimpan.');
}

async function checkApp() {
  const r = await api('/api/update/app');
  const text = r.error ? 'Gagal cek versi: ' + r.error
    : r.has_update ? `Versi baru ${r.latest} tersedia (terpasang v${r.current}). ` : `Aplikasi sudah terbaru (v${r.current}). `;
  const link = el('a', 'Halaman rilis');
  link.href = r.release_url;
  link.target = '_blank';
  link.rel = 'noopener';
  $('app-update').replaceChildren(text, link);
}

async function checkDb() {
  const r = await api('/api/update/db');
  $('db-update').textContent = r.has_update ? `Database baru ${r.remote} tersedia (lokal: ${r.local}).`
    : r.error ? r.error : `Database sudah terbaru (${r.local}).`;
  $('apply-db').hidden = !r.remote || r.remote === r.local;
}

async function applyDb() {
  if (!confirm('Unduh dan pasang database terbaru? Database lama disimpan sebagai cadangan.')) return;
  const r = await post('/api/update/db/apply');
  $('db-update').textContent = `Database diperbarui ke ${r.version}: ${r.song_count} lagu.`;
  $('apply-db').hidden = true;
  await Promise.all([loadStatus(), search()]);
}

async function reload() {
  const r = await post('/api/reload');
  say(`Katalog dimuat ulang: ${r.song_count} lagu.`);
  await Promise.all([loadStatus(), search()]);
}

$('search-form').addEventListener('submit', guard(search));
$('raw').addEventListener('input', () => { if (current) edited[current.filename] = $('raw').value; });
$('add-current').addEventListener('click', guard(() => addToSetlist(current)));
$('inject').addEventListener('click', guard(inject));
$('delete-form').addEventListener('submit', guard(deletePlaylist));
$('font-install').addEventListener('click', guard(async () => {
  const r = await post('/api/font/install');
  say(r.ok ? 'Berkas font dibuka untuk dipasang.' : 'Berkas font tidak ditemukan: ' + r.font, !r.ok);
}));
$('banks-open').addEventListener('click', guard(async () => {
  const r = await post('/api/banks/open');
  say(r.ok ? 'Folder Banks dibuka.' : 'Folder Banks tidak ditemukan.', !r.ok);
}));
$('banks-clean').addEventListener('click', guard(async () => {
  if (!confirm('Hapus semua presentasi di Banks dan kosongkan playlist?')) return;
  const r = await post('/api/banks/clean', {}, { 'X-Banklycs-Confirm': 'clean-banks' });
  say(r.message);
  await loadStatus();
}));
SETTINGS.forEach((key) => $(key).addEventListener('change', guard(saveSettings)));
$('check-app').addEventListener('click', guard(checkApp));
$('check-db').addEventListener('click', guard(checkDb));
$('apply-db').addEventListener('click', guard(applyDb));
$('reload').addEventListener('click', guard(reload));

guard(() => Promise.all([loadStatus(), search(), loadThemes(), loadSettings()]))();
