'use strict';

const SCREENS = ['dashboard', 'performance', 'gaming', 'network', 'debloat', 'privacy', 'power', 'advanced', 'overclocker', 'latency', 'boost', 'presets', 'diagnostics', 'settings', 'history'];
const CATEGORIES = ['performance', 'gaming', 'network', 'debloat', 'privacy', 'power', 'advanced'];
const SETTINGS_PAGES = [['Focus assist', 'ms-settings:quiethours'], ['Display', 'ms-settings:display'], ['Startup apps', 'ms-settings:startupapps'], ['Apps and features', 'ms-settings:appsfeatures'], ['Windows Update', 'ms-settings:windowsupdate'], ['Game Mode', 'ms-settings:gaming-gamemode'], ['Windows Security', 'ms-settings:windowsdefender']];

const $ = (sel, root = document) => root.querySelector(sel);
const $$ = (sel, root = document) => [...root.querySelectorAll(sel)];
const sleep = ms => new Promise(r => setTimeout(r, ms));

const state = { catalog: [], expert: false, admin: false, selected: new Set(), profiles: [], gpuCaps: null, chosen: null, current: null };
const errors = [];
const waiting = new Map();
const inflight = new Set();
let nextId = 1;

// Builds an element; strings become text nodes, so backend text is never parsed as HTML.
function h(tag, props = {}, ...kids) {
  const e = document.createElement(tag);
  for (const [k, v] of Object.entries(props)) {
    if (k.startsWith('on')) e.addEventListener(k.slice(2), v);
    else if (k in e && k !== 'list') e[k] = v;
    else e.setAttribute(k, v);
  }
  e.append(...kids.flat(Infinity).filter(k => k != null && k !== false).map(k => k instanceof Node ? k : String(k)));
  return e;
}

function setStatus(text, isError = false) {
  const s = $('#status');
  s.textContent = text;
  s.classList.toggle('error', isError);
}

let toastTimer;
function showError(message) {
  message = String(message || 'Unknown error');
  errors.push(message);
  setStatus(message, true);
  const t = $('#toast');
  t.textContent = message;
  t.hidden = false;
  clearTimeout(toastTimer);
  toastTimer = setTimeout(() => t.hidden = true, 8000);
}

window.addEventListener('error', e => showError(e.message));
$('#toast').addEventListener('click', e => e.currentTarget.hidden = true);
window.addEventListener('unhandledrejection', e => showError(e.reason && e.reason.message || e.reason));

// Sends one request; resolves with the result, or shows the backend error and resolves undefined.
function call(action, args = {}) {
  const id = nextId++;
  return new Promise(resolve => {
    waiting.set(id, resolve);
    try { chrome.webview.postMessage({ id, action, args }); }
    catch (e) { waiting.delete(id); showError(e.message); resolve(undefined); }
  }).then(reply => {
    if ('error' in reply) { showError(reply.error); return undefined; }
    return reply.result;
  });
}

// Runs a call only when the same key is not already waiting, so timers and repeated visits never stack requests.
async function once(key, action, args) {
  if (inflight.has(key)) return undefined;
  inflight.add(key);
  try { return await call(action, args); } finally { inflight.delete(key); }
}

if (window.chrome && chrome.webview) {
  chrome.webview.addEventListener('message', e => {
    const m = e.data || {};
    if (m.id === 'progress') return setStatus(String(m.result));
    const resolve = waiting.get(m.id);
    if (resolve) { waiting.delete(m.id); resolve(m); }
    else if (m.error) showError(m.error);
  });
} else showError('The application bridge is not available.');

// Disables the button while its handler runs.
function onClick(button, handler) {
  button.addEventListener('click', async () => {
    if (button.disabled) return;
    button.disabled = true;
    try { await handler(); } finally { button.disabled = false; refreshControls(); }
  });
}

const num = (v, digits = 1) => typeof v === 'number' ? v.toFixed(digits) : '—';
const label = key => String(key).replace(/([a-z])([A-Z])/g, '$1 $2').replace(/^./, c => c.toUpperCase());
function date(value) {
  const d = new Date(value);
  return isNaN(d) ? String(value) : d.toLocaleString();
}

// Shows any JSON value: objects as key/value lists, arrays of objects as tables.
function view(value) {
  if (value == null || value === '') return h('span', { className: 'muted' }, '—');
  if (Array.isArray(value)) {
    if (!value.length) return h('span', { className: 'muted' }, 'None');
    if (value.every(v => v && typeof v === 'object' && !Array.isArray(v))) {
      const keys = [...new Set(value.flatMap(Object.keys))];
      return h('table', {}, h('thead', {}, h('tr', {}, keys.map(k => h('th', {}, label(k))))),
        h('tbody', {}, value.map(row => h('tr', {}, keys.map(k => h('td', {}, view(row[k])))))));
    }
    return h('span', {}, value.map(v => typeof v === 'object' ? JSON.stringify(v) : String(v)).join(', '));
  }
  if (typeof value === 'object') return h('dl', { className: 'kv' }, Object.entries(value).map(([k, v]) => [h('dt', {}, label(k)), h('dd', {}, view(v))]));
  if (typeof value === 'boolean') return h('span', {}, value ? 'Yes' : 'No');
  return h('span', {}, String(value));
}

function show(target, value) { $(target).replaceChildren(view(value)); }

// ---------- navigation ----------

const onShow = {};

window.navigate = name => {
  if (!SCREENS.includes(name)) return;
  state.current = name;
  for (const s of SCREENS) $('#' + s).hidden = s !== name;
  for (const b of $$('#nav button')) b.classList.toggle('active', b.dataset.screen === name);
  $('#main').scrollTop = 0;
  if (onShow[name]) onShow[name]();
};

$('#nav').append(...SCREENS.map(s => h('button', { type: 'button', 'data-screen': s, onclick: () => navigate(s) }, $('#' + s + ' h1').textContent)));

$('#drag').addEventListener('mousedown', e => { if (e.button === 0) call('window', { command: 'drag' }); });
for (const b of $$('[data-window]')) b.addEventListener('click', () => call('window', { command: b.dataset.window }));

// ---------- dashboard ----------

function renderTelemetry(t) {
  if (!t) return;
  $('#d-cpu').textContent = num(t.cpu, 0) + ' %';
  $('#d-cpu-bar').value = t.cpu || 0;
  $('#d-ram').textContent = num(t.Load, 0) + ' %';
  $('#d-ram-detail').textContent = `${num(t.MemoryUsedGiB)} of ${num(t.MemoryTotalGiB)} GiB used`;
  $('#d-ram-bar').value = t.Load || 0;
  const used = t.DiskTotalGiB ? 100 * (t.DiskTotalGiB - t.DiskFreeGiB) / t.DiskTotalGiB : 0;
  $('#d-disk').textContent = num(t.DiskFreeGiB, 0) + ' GiB free';
  $('#d-disk-detail').textContent = `of ${num(t.DiskTotalGiB, 0)} GiB`;
  $('#d-disk-bar').value = used;
}

function renderSession(info) {
  $('#d-session').replaceChildren(...[
    ['Version', info.Version], ['Administrator', state.admin ? 'Yes' : 'No'],
    ['Advanced mode', state.expert ? 'On' : 'Off'], ['Test mode', info.ReadOnly ? 'Yes (read-only)' : 'No'],
  ].flatMap(([k, v]) => [h('dt', {}, k), h('dd', {}, v)]));
  $('#admin-state').textContent = state.admin ? 'Running as administrator.' : 'Running without administrator rights; settings marked Admin cannot be applied.';
}

let info = {};
async function loadInitial() {
  const r = await call('initial');
  if (!r) return;
  info = r;
  setStatus('Ready.');
  state.admin = !!r.IsAdmin;
  state.expert = !!r.ExpertMode;
  $('#expert').checked = state.expert;
  $('#d-cpu-name').textContent = r.Cpu || '';
  renderTelemetry(r.Telemetry);
  renderSession(r);
  $('#d-warnings').replaceChildren(...(r.Warnings && r.Warnings.length ? r.Warnings.map(w => h('li', { className: 'warn' }, w)) : [h('li', { className: 'muted' }, 'None.')]));
  renderHistory(r.History);
  renderProfiles(r.Profiles);
  renderAllCategories();
}

setInterval(async () => {
  if (state.current !== 'dashboard' || document.hidden) return;
  renderTelemetry(await once('sample', 'sample'));
}, 3000);

// ---------- category screens ----------

const opsOf = t => (t.operations || []).map(o => o.type);
const settingsUri = t => {
  const op = (t.operations || []).find(o => o.type === 'settings');
  return op && Object.values(op).find(v => typeof v === 'string' && v.startsWith('ms-settings:'));
};
const isAction = t => opsOf(t).some(x => x === 'settings' || x === 'dnsFlush');
const selectable = t => !isAction(t) && (t.risk !== 'high' || state.expert);

function badges(t) {
  return h('span', { className: 'badges' },
    h('span', { className: 'badge risk-' + t.risk }, (t.risk || 'unknown') + ' risk'),
    t.admin && h('span', { className: 'badge' }, 'Admin'),
    t.restart && h('span', { className: 'badge' }, 'Restart'),
    t.recommended && h('span', { className: 'badge good' }, 'Recommended'));
}

function tweakRow(t) {
  let control;
  if (opsOf(t).includes('settings')) {
    const b = h('button', { type: 'button' }, 'Open settings');
    onClick(b, () => call('openSettings', { uri: settingsUri(t) }));
    control = b;
  } else if (opsOf(t).includes('dnsFlush')) {
    const b = h('button', { type: 'button' }, 'Flush DNS');
    onClick(b, async () => { const r = await call('dnsFlush'); if (r !== undefined) setStatus(String(r || 'DNS cache cleared.')); });
    control = b;
  } else {
    control = h('input', { type: 'checkbox', 'data-id': t.id, checked: state.selected.has(t.id), disabled: !selectable(t), title: t.risk === 'high' && !state.expert ? 'Enable advanced mode in Settings to select high-risk entries.' : '' });
    control.addEventListener('change', () => { control.checked ? state.selected.add(t.id) : state.selected.delete(t.id); refreshControls(); });
  }
  return h('li', { className: 'tweak', 'data-id': t.id, 'data-text': (t.name + ' ' + t.description).toLowerCase() },
    h('div', { className: 'pick' }, control),
    h('div', { className: 'body' }, h('div', { className: 'name' }, t.name, badges(t)), h('div', { className: 'desc' }, t.description)),
    h('div', { className: 'state' }, h('span', { className: 'pill' }, '…'), h('div', { className: 'note' })));
}

function renderCategory(cat) {
  const section = $('#' + cat);
  const entries = state.catalog.filter(t => t.category === cat);
  let panel = $('.panel', section);
  if (!panel) {
    const search = h('input', { type: 'search', placeholder: 'Search', oninput: () => filter(section, search.value) });
    const apply = h('button', { type: 'button', className: 'primary apply' }, 'Apply selected');
    onClick(apply, () => applyIds(checkedIn(section), cat));
    panel = h('div', { className: 'panel' }, h('div', { className: 'bar' }, search, apply), h('ul', { className: 'tweaks' }));
    section.append(panel);
  }
  $('.tweaks', panel).replaceChildren(...(entries.length ? entries.map(tweakRow) : [h('li', { className: 'muted' }, 'No entries in this category.')]));
  filter(section, $('input[type=search]', panel).value);
  if (lastStatus[cat]) renderStatus(cat, lastStatus[cat]);
  refreshControls();
}

function renderAllCategories() { CATEGORIES.forEach(renderCategory); }

function filter(section, text) {
  const q = text.trim().toLowerCase();
  for (const li of $$('li.tweak', section)) li.hidden = q !== '' && !li.dataset.text.includes(q);
}

const checkedIn = section => $$('input[type=checkbox][data-id]:checked', section).map(c => c.dataset.id);

const lastStatus = {};
function renderStatus(cat, rows) {
  lastStatus[cat] = rows;
  for (const r of rows) {
    const li = $(`#${cat} li.tweak[data-id="${CSS.escape(r.Id)}"]`);
    if (!li) continue;
    const text = { on: 'Applied', off: 'Not applied', action: 'Action', unavailable: 'Unavailable' }[r.Value] || r.Value;
    $('.pill', li).textContent = text;
    $('.pill', li).className = 'pill ' + r.Value;
    $('.note', li).textContent = r.Value === 'unavailable' ? r.Note : '';
  }
}

// A repeated visit waits for the read in flight; a read after an apply always runs, and only a page's newest read is shown.
const statusReads = {};
async function loadStatus(cat, fresh = false) {
  if (statusReads[cat] && !fresh) return;
  const read = statusReads[cat] = call('status', { category: cat }), r = await read;
  if (statusReads[cat] !== read) return;
  delete statusReads[cat];
  if (r) renderStatus(cat, r);
}

async function applyIds(ids, cat) {
  if (!ids.length) return;
  const r = await call('apply', { ids });
  if (!r) return;
  setStatus(r.Message);
  renderHistory(r.History);
  for (const c of cat ? [cat] : CATEGORIES) loadStatus(c, true);
}

function refreshControls() {
  for (const cat of CATEGORIES) {
    const section = $('#' + cat), n = checkedIn(section).length, b = $('.apply', section);
    if (b) { b.textContent = `Apply selected (${n})`; b.disabled = n === 0; }
  }
  $('#profile-save').textContent = `Save current selection (${state.selected.size})`;
  $('#gpu-apply').disabled = !state.gpuCaps;
  $('#restore-all').disabled = !state.restorable;
  $('#boost-start').disabled = !state.chosen;
}

for (const cat of CATEGORIES) onShow[cat] = () => loadStatus(cat);

// ---------- power plans ----------

async function loadPlans() {
  const r = await once('plans', 'plans');
  if (!r) return;
  const active = String(r.Active || '').toLowerCase();
  $('#plans').replaceChildren(...(r.Plans || []).map(p => {
    const isActive = String(p.Id).toLowerCase() === active;
    const b = h('button', { type: 'button', disabled: isActive }, isActive ? 'Active' : 'Activate');
    onClick(b, async () => { const hist = await call('power', { id: p.Id }); if (hist) { renderHistory(hist); setStatus('Power plan changed to ' + p.Name + '.'); await loadPlans(); } });
    return h('li', { className: isActive ? 'active' : '' }, h('span', { className: 'grow' }, p.Name, isActive && h('span', { className: 'badge good' }, 'Active')), b);
  }));
}
onShow.power = () => { loadStatus('power'); loadPlans(); };

// ---------- overclocker ----------

function renderSnapshot(s) {
  if (!s) return;
  const gpu = s.snapshot && s.snapshot.gpu || {};
  const fan = gpu.fanPercent == null ? '—' : gpu.fanPercent + ' %' + (gpu.fanAuto ? ' (auto)' : ' (manual)');
  const unit = (v, u) => v == null ? null : v + ' ' + u;
  show('#gpu-readings', {
    name: gpu.name, temperature: unit(gpu.tempC, '°C'), hotspot: unit(gpu.hotspotC, '°C'), coreClock: unit(gpu.coreClockMhz, 'MHz'),
    memoryClock: unit(gpu.memClockMhz, 'MHz'), power: unit(gpu.powerW, 'W'), fan, coreOffset: unit(gpu.coreOffsetMhz, 'MHz'),
    memoryOffset: unit(gpu.memOffsetMhz, 'MHz'), powerLimit: unit(gpu.powerPercent, '%'),
    manualSettingsActive: !!s.active, fanCurve: s.curve && s.curve.map(p => `${p.Temp ?? p.temp}°C→${p.Percent ?? p.percent}%`).join(', '), lastError: s.lastError,
  });
}

function setBounds(id, min, max) {
  const input = $(id);
  input.min = min; input.max = max;
  input.value = Math.min(max, Math.max(min, Number(input.value) || 0));
}

onClick($('#gpu-start'), async () => {
  const r = await call('gpuStart');
  if (!r) return;
  setStatus('Overclocker started.');
  const c = state.gpuCaps = r.caps;
  show('#gpu-caps', c);
  setBounds('#gpu-core', c.coreOffsetMinMhz, c.coreOffsetMaxMhz);
  setBounds('#gpu-mem', c.memOffsetMinMhz, c.memOffsetMaxMhz);
  setBounds('#gpu-power', c.powerLimitMinPct, c.powerLimitMaxPct);
  renderSnapshot(r.snapshot);
});

const refreshGpu = async () => renderSnapshot(await call('gpuSnapshot'));
const gpuDone = async text => { setStatus(text); await refreshGpu(); };
onClick($('#gpu-snapshot'), refreshGpu);
onClick($('#gpu-reset'), async () => { if (await call('gpuReset') !== undefined) await gpuDone('GPU settings reset.'); });

const bounded = id => {
  const input = $(id), v = Math.round(Number(input.value));
  return Math.min(Number(input.max), Math.max(Number(input.min), Number.isFinite(v) ? v : 0));
};
onClick($('#gpu-apply'), async () => {
  const args = { coreOffsetMhz: bounded('#gpu-core'), memOffsetMhz: bounded('#gpu-mem'), powerPercent: bounded('#gpu-power') };
  $('#gpu-core').value = args.coreOffsetMhz; $('#gpu-mem').value = args.memOffsetMhz; $('#gpu-power').value = args.powerPercent;
  if (await call('gpuApply', args) !== undefined) await gpuDone('GPU settings applied.');
});
onClick($('#gpu-fan-set'), async () => {
  const percent = bounded('#gpu-fan');
  $('#gpu-fan').value = percent;
  if (await call('gpuFan', { percent }) !== undefined) await gpuDone(`Fan set to ${percent} %.`);
});

function curveRow(temp, percent) {
  const tr = h('tr', {},
    h('td', {}, h('input', { type: 'number', min: 20, max: 85, step: 1, value: temp, className: 'temp' })),
    h('td', {}, h('input', { type: 'number', min: 30, max: 100, step: 1, value: percent, className: 'percent' })),
    h('td', {}, h('button', { type: 'button', title: 'Remove point', onclick: () => { if ($$('#gpu-curve tr').length > 3) tr.remove(); } }, '✕')));
  return tr;
}
$('#gpu-curve').append(curveRow(40, 30), curveRow(60, 50), curveRow(80, 100));
$('#gpu-curve-add').addEventListener('click', () => {
  const rows = $$('#gpu-curve tr');
  if (rows.length >= 8) return showError('A fan curve has at most 8 points.');
  const last = rows[rows.length - 1], prev = rows[rows.length - 2], value = (tr, c) => Number($(c, tr).value);
  const t = value(last, '.temp'), tp = value(prev, '.temp');
  if (!(t - tp >= 2)) return showError('No room for a new point: the last two points must be at least 2 °C apart.');
  last.before(curveRow(Math.floor((tp + t) / 2), Math.round((value(prev, '.percent') + value(last, '.percent')) / 2)));
});

function curvePoints() {
  const points = $$('#gpu-curve tr').map(tr => ({ temp: Number($('.temp', tr).value), percent: Number($('.percent', tr).value) }));
  const ok = points.length >= 3 && points.length <= 8 && points.every((p, i) => Number.isInteger(p.temp) && Number.isInteger(p.percent)
    && p.temp >= 20 && p.temp <= 85 && p.percent >= 30 && p.percent <= 100 && (i === 0 || p.temp > points[i - 1].temp && p.percent >= points[i - 1].percent))
    && points[points.length - 1].percent === 100;
  return ok ? points : null;
}
onClick($('#gpu-curve-apply'), async () => {
  const points = curvePoints();
  if (!points) return showError('Use 3–8 points: temperatures rising within 20–85 °C, fan 30–100 % never falling, last point 100 %.');
  if (await call('gpuCurve', { points }) !== undefined) await gpuDone('Fan curve applied.');
});

// ---------- latency ----------

onClick($('#lat-run'), async () => {
  const host = $('#lat-host').value.trim();
  if (!host) return showError('Enter a hostname or IP address.');
  const r = await call('latency', { host });
  if (!r) return;
  const ms = v => v == null ? null : num(v, 1) + ' ms';
  show('#lat-result', {
    host: r.host, sent: r.attempted, answered: r.answered, loss: num(r.lossPercent, 1) + ' %', average: ms(r.averageMs), minimum: ms(r.minMs),
    maximum: ms(r.maxMs), jitter: ms(r.jitterMs), timerResolution: r.timerResolutionMs == null ? null : num(r.timerResolutionMs, 3) + ' ms',
    samples: (r.samples || []).map(s => s + ' ms').join(', '), failures: r.failures, note: r.note,
  });
});
$('#lat-host').addEventListener('keydown', e => { if (e.key === 'Enter') $('#lat-run').click(); });

// ---------- boost ----------

function renderBoost(b) {
  if (!b) return;
  $('#boost-status').textContent = b.active ? `Active: ${b.name} (PID ${b.pid})` : 'No boost session.';
}
onShow.boost = async () => renderBoost(await once('boostStatus', 'boostStatus'));

onClick($('#boost-list'), async () => {
  const list = await call('processes');
  if (!list) return;
  state.chosen = null;
  $('#boost-chosen').textContent = 'No process chosen.';
  $('#boost-processes').replaceChildren(list.length ? h('table', {},
    h('thead', {}, h('tr', {}, ['Process', 'Window', 'Memory', 'PID', ''].map(x => h('th', {}, x)))),
    h('tbody', {}, list.map(p => {
      const b = h('button', { type: 'button' }, 'Choose');
      const tr = h('tr', {}, h('td', {}, p.ProcessName), h('td', {}, p.title), h('td', {}, p.MemoryMB + ' MB'), h('td', {}, p.Id), h('td', {}, b));
      b.addEventListener('click', () => {
        state.chosen = p;
        $$('#boost-processes tr').forEach(r => r.classList.toggle('chosen', r === tr));
        $('#boost-chosen').textContent = `Chosen: ${p.ProcessName} (PID ${p.Id})`;
        refreshControls();
      });
      return tr;
    }))) : h('p', { className: 'muted' }, 'No windowed processes found.'));
});
onClick($('#boost-start'), async () => {
  if (state.chosen) renderBoost(await call('boostStart', { pid: state.chosen.Id, start: state.chosen.Start }));
});
onClick($('#boost-stop'), async () => renderBoost(await call('boostStop')));

// ---------- presets ----------

function renderRecommended() {
  const rec = state.catalog.filter(t => t.recommended);
  $('#recommended').replaceChildren(...(rec.length ? rec.map(t => h('li', {}, h('strong', {}, t.name), ' — ', t.description)) : [h('li', { className: 'muted' }, 'None.')]));
}
onClick($('#recommended-apply'), () => applyIds(state.catalog.filter(t => t.recommended && selectable(t)).map(t => t.id)));

function renderProfiles(list) {
  if (!list) return;
  state.profiles = list;
  $('#profiles').replaceChildren(...(list.length ? list.map(p => {
    const apply = h('button', { type: 'button' }, 'Apply'), del = h('button', { type: 'button' }, 'Delete');
    onClick(apply, () => applyIds(p.Ids || []));
    onClick(del, async () => renderProfiles(await call('deleteProfile', { name: p.Name })));
    return h('li', {}, h('span', { className: 'grow' }, p.Name, h('span', { className: 'muted' }, ` · ${(p.Ids || []).length} settings`)), apply, del);
  }) : [h('li', { className: 'muted' }, 'No saved profiles.')]));
}
onShow.presets = async () => renderProfiles(await once('profiles', 'profiles'));

onClick($('#profile-save'), async () => {
  const name = $('#profile-name').value.trim();
  if (!name) return showError('Enter a profile name.');
  if (!state.selected.size) return showError('Select settings on the category screens first.');
  const r = await call('saveProfile', { name, ids: [...state.selected] });
  if (r) { renderProfiles(r); setStatus(`Profile "${name}" saved.`); }
});
onClick($('#profile-export'), async () => { if (await call('exportProfiles')) setStatus('Profiles exported.'); });
onClick($('#profile-import'), async () => renderProfiles(await call('importProfiles')));

// ---------- diagnostics ----------

onClick($('#diag-run'), async () => {
  const r = await call('diagnostics');
  if (!r) return;
  $('#diag-result').replaceChildren(h('h2', {}, 'Disks'), view(r.disks), h('h2', {}, 'Network adapters'), view(r.adapters), h('h2', {}, 'Graphics driver details'), view(r.nvidia));
});
onClick($('#diag-hardware'), async () => {
  const r = await call('hardware');
  if (r) $('#diag-hw').replaceChildren(h('h2', {}, 'Hardware'), view(r));
});
const diagMessage = text => { $('#diag-message').textContent = text; setStatus(text); };
onClick($('#diag-dns'), async () => { const r = await call('dnsFlush'); if (r !== undefined) diagMessage(String(r || 'DNS cache cleared.')); });
onClick($('#diag-restore'), async () => { const r = await call('restorePoint'); if (r !== undefined) diagMessage(String(r || 'Restore point created.')); });
onClick($('#diag-export'), async () => { if (await call('exportReport')) diagMessage('Report export finished.'); });

// ---------- settings ----------

$('#expert').addEventListener('change', async e => {
  const box = e.target, wanted = box.checked;
  box.disabled = true;
  const r = await call('expertMode', { enabled: wanted });
  box.disabled = false;
  if (r !== undefined) state.expert = !!r;
  box.checked = state.expert;
  if (!state.expert) for (const t of state.catalog) if (t.risk === 'high') state.selected.delete(t.id);
  renderSession(info);
  renderAllCategories();
});
onClick($('#admin'), () => call('admin'));
onClick($('#backups'), () => call('openBackups'));
$('#ms-settings').append(...SETTINGS_PAGES.map(([name, uri]) => {
  const b = h('button', { type: 'button' }, name);
  onClick(b, () => call('openSettings', { uri }));
  return b;
}));

// ---------- history ----------

function renderHistory(list) {
  if (!list) return;
  const rows = list; // Backend sends them newest first by Sequence; Created follows the wall clock.
  $('#restore-all').disabled = !(state.restorable = rows.some(j => j.Status !== 'Restored'));
  $('#journals').replaceChildren(rows.length ? h('table', {},
    h('thead', {}, h('tr', {}, ['Date', 'Title', 'Status', 'Applied changes', 'Error', ''].map(x => h('th', {}, x)))),
    h('tbody', {}, rows.map(j => {
      let b = null;
      if (j.Status !== 'Restored') {
        b = h('button', { type: 'button' }, 'Restore');
        onClick(b, async () => renderHistory(await call('restore', { id: j.Id })));
      }
      return h('tr', {}, h('td', {}, date(j.Created)), h('td', {}, j.Title), h('td', {}, h('span', { className: 'pill ' + String(j.Status).toLowerCase() }, j.Status)),
        h('td', {}, j.Applied), h('td', { className: 'err' }, j.Error || ''), h('td', {}, b));
    }))) : h('p', { className: 'muted' }, 'No changes recorded yet.'));
}
onShow.history = async () => renderHistory(await once('history', 'history'));
onClick($('#restore-all'), async () => renderHistory(await call('restoreAll')));

// ---------- test hooks ----------

window.uiTest = () => ({
  catalog: state.catalog.length,
  overflow: document.documentElement.scrollWidth > innerWidth || $('#main').scrollWidth > $('#main').clientWidth,
  errors: errors.slice(),
  pending: waiting.size,
});

// Works the controls without changing Windows; the read-only backend refuses Apply, and that expected error is removed.
window.testInteractions = () => {
  window.interactionResults = null;
  // Waits for one condition rather than for every pending request, so slow status reads elsewhere do not delay the checks.
  const until = async (cond, ms = 15000) => { for (let t = 0; t < ms && !cond(); t += 50) await sleep(50); return !!cond(); };
  const r = {};
  (async () => {
    const start = errors.length;
    r.screens = SCREENS.every(s => { navigate(s); return $$('main > section').filter(x => !x.hidden).length === 1 && !$('#' + s).hidden && !!$('#' + s + ' h1'); });

    const box = $$('section[data-category] input[type=checkbox][data-id]').find(c => !c.disabled);
    const cat = box && box.closest('section').id;
    if (cat) {
      navigate(cat);
      const section = $('#' + cat), search = $('input[type=search]', section), row = box.closest('li');
      search.value = '\u0000no such entry'; search.dispatchEvent(new Event('input'));
      r.filterHides = $$('li.tweak', section).every(li => li.hidden);
      search.value = $('.name', row).firstChild.textContent; search.dispatchEvent(new Event('input'));
      r.filterFinds = !row.hidden;
      search.value = ''; search.dispatchEvent(new Event('input'));
      box.click();
      r.selects = state.selected.has(box.dataset.id) && !$('.apply', section).disabled;
      const before = errors.length;
      $('.apply', section).click();
      r.applyRefused = await until(() => errors.length > before) && errors.length === before + 1;
      errors.splice(before);
      $('#toast').hidden = true;
      box.click();
      r.unselects = !state.selected.has(box.dataset.id);
      r.statusShown = $$('li.tweak .pill', section).every(p => p.textContent !== '…');
    } else r.selects = false;

    navigate('power');
    r.plans = await until(() => !inflight.has('plans') && $$('#plans li').length > 0);
    navigate('presets');
    r.profiles = await until(() => !inflight.has('profiles')) && $$('#profiles li').length > 0 && $$('#recommended li').length > 0;
    navigate('boost');
    r.boostStatus = await until(() => !inflight.has('boostStatus') && $('#boost-status').textContent !== '—');
    navigate('latency');
    $('#lat-host').value = '127.0.0.1';
    $('#lat-result').replaceChildren();
    $('#lat-run').click();
    r.latency = await until(() => $$('#lat-result dt').some(dt => dt.textContent === 'Answered'));
    navigate('dashboard');
    r.unexpectedErrors = errors.slice(start);
    r.passed = Object.values(r).every(v => v !== false) && r.unexpectedErrors.length === 0 && !window.uiTest().overflow;
    window.interactionResults = r;
  })().catch(e => { window.interactionResults = { passed: false, exception: String(e && e.message || e), ...r }; });
  return 'started';
};

// ---------- start ----------

navigate('dashboard');
renderSession(info);
refreshControls();
fetch('catalog.json').then(res => { if (!res.ok) throw new Error('catalog.json: HTTP ' + res.status); return res.json(); })
  .then(list => { state.catalog = Array.isArray(list) ? list : []; renderAllCategories(); renderRecommended(); })
  .catch(e => showError('Unable to load the settings catalog: ' + e.message));
loadInitial();
