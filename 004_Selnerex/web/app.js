// The app's one page: every view (tray menu, submenu, settings window, onboarding, plans) is a route of it.
// It talks to the app only through the bridge that WebHost.Shim installs: postMessage({cmd, args}) answers
// with a promise of the reply, and window.__sdrEmit(event) receives the events the app pushes.
(function () {
  'use strict';
  var app = document.getElementById('app');
  var S = { settings: {} };
  var on = {};
  var route = parseRoute();
  var section = route.params.get('section') || route.params.get('page') || 'general';
  var notice = '';

  var HOLD_KEYS = ['rightOption', 'rightCommand', 'fn', 'leftOption', 'leftCommand', 'leftControl', 'rightControl',
    'leftShift', 'rightShift', 'f13', 'f14', 'f15', 'f16', 'f17', 'f18', 'f19', 'f20', 'mouse3', 'mouse4', 'mouse5'];
  var KEY_NAMES = { rightOption: 'Right Alt', rightCommand: 'Right Win', leftOption: 'Left Alt', leftCommand: 'Left Win',
    leftControl: 'Left Ctrl', rightControl: 'Right Ctrl', leftShift: 'Left Shift', rightShift: 'Right Shift',
    mouse3: 'Middle mouse button', mouse4: 'Mouse button 4', mouse5: 'Mouse button 5', fn: 'Fn' };
  var LANGS = { en: 'English', ru: 'Русский', de: 'Deutsch', fr: 'Français', es: 'Español', it: 'Italiano', pt: 'Português',
    uk: 'Українська', pl: 'Polski', tr: 'Türkçe', nl: 'Nederlands', ja: '日本語', zh: '中文', ko: '한국어' };
  var SPOTS = { tl: 'Top left', tc: 'Top center', tr: 'Top right', ml: 'Middle left', mr: 'Middle right',
    bl: 'Bottom left', bc: 'Bottom center', br: 'Bottom right' };
  var SECTIONS = [['general', 'General'], ['audio', 'Microphone'], ['text', 'Text'], ['history', 'History'],
    ['dictionary', 'Dictionary'], ['snippets', 'Snippets'], ['instructions', 'Instructions'], ['models', 'Local models'],
    ['account', 'Account'], ['stats', 'Stats'], ['updates', 'Updates'], ['privacy', 'Privacy and data'], ['help', 'Help']];

  function call(cmd, args) {
    var bridge = window.webkit && window.webkit.messageHandlers && window.webkit.messageHandlers.sdr;
    if (!bridge) return Promise.reject(new Error('no bridge'));
    return bridge.postMessage({ cmd: cmd, args: args || {} });
  }
  window.__sdrEmit = function (ev) { if (ev && on[ev.type]) on[ev.type](ev); };

  function parseRoute() {
    var h = location.hash.slice(1), q = h.indexOf('?');
    return { name: (q < 0 ? h : h.slice(0, q)) || 'window', params: new URLSearchParams(q < 0 ? '' : h.slice(q + 1)) };
  }

  // el('tag', {attr, onclick}, children…): a small element builder.
  function el(tag, attrs) {
    var e = document.createElement(tag);
    Object.keys(attrs || {}).forEach(function (k) {
      var v = attrs[k];
      if (k.slice(0, 2) === 'on') e.addEventListener(k.slice(2), v);
      else if (k === 'text') e.textContent = v;
      else if (k === 'value') e.value = v == null ? '' : v;
      else if (k === 'checked' || k === 'disabled' || k === 'selected') e[k] = !!v;
      else if (v != null) e.setAttribute(k, v);
    });
    for (var i = 2; i < arguments.length; i++) add(e, arguments[i]);
    return e;
  }
  function add(parent, c) {
    if (c == null || c === false) return;
    if (Array.isArray(c)) c.forEach(function (x) { add(parent, x); });
    else parent.appendChild(typeof c === 'string' ? document.createTextNode(c) : c);
  }
  function button(text, fn, cls) { return el('button', { text: text, onclick: fn, 'class': cls }); }
  function show(text) { notice = text; render(); }
  function fail(e) { show('Failed: ' + (e && e.message || e)); }
  function keyName(k) { return KEY_NAMES[k] || (k ? k.toUpperCase() : 'None'); }
  function bytes(n) { return n >= 1e9 ? (n / 1e9).toFixed(1) + ' GB' : (n / 1e6).toFixed(0) + ' MB'; }

  // ----------------------------------------------------------------- settings

  function set(patch) {
    return call('setSettings', patch).then(function (s) { S.settings = s; render(); }, fail);
  }
  function row(label, control) { return el('div', { 'class': 'row' }, el('label', { text: label }), control); }
  function toggle(key, label) {
    return row(label, el('input', { type: 'checkbox', checked: S.settings[key], onchange: function (e) {
      var p = {}; p[key] = e.target.checked; set(p);
    } }));
  }
  function choice(key, label, options, nullable) {
    var sel = el('select', { onchange: function (e) {
      var p = {}; p[key] = nullable && e.target.value === '' ? null : e.target.value; set(p);
    } });
    if (nullable) sel.appendChild(el('option', { value: '', text: nullable, selected: S.settings[key] == null }));
    Object.keys(options).forEach(function (v) {
      sel.appendChild(el('option', { value: v, text: options[v], selected: S.settings[key] === v }));
    });
    return row(label, sel);
  }
  function keysOf(list) { var o = {}; list.forEach(function (k) { o[k] = keyName(k); }); return o; }
  function micOptions() { var o = {}; (S.microphones || []).forEach(function (m) { o[m.id] = m.name; }); return o; }
  // An editable list of strings or objects: each row can be removed, a new one added from the inputs.
  function listEditor(key, fields, make) {
    var items = S.settings[key] || [];
    var inputs = fields.map(function (f) { return el('input', { placeholder: f }); });
    return el('div', { 'class': 'list' },
      items.map(function (it, i) {
        return el('div', { 'class': 'item row' }, el('label', { text: typeof it === 'string' ? it : fields.map(function (f) { return it[f]; }).join(' → ') }),
          button('Remove', function () { var p = {}; p[key] = items.filter(function (_, j) { return j !== i; }); set(p); }));
      }),
      el('div', { 'class': 'row' }, inputs, button('Add', function () {
        var values = inputs.map(function (x) { return x.value.trim(); });
        if (!values[0]) return;
        var p = {}; p[key] = items.concat([make(values)]); set(p);
      })));
  }

  // ------------------------------------------------------------ window role

  var history = [], historyQuery = '', stats = null, csvPreview = null, progress = {}, level = 0, micTesting = false, updateReady = null;

  var sections = {
    general: function () {
      var langs = (S.settings.languages || []).join(', ');
      return [
        choice('holdKey', 'Hold to dictate', keysOf(HOLD_KEYS)),
        choice('handsFreeKey', 'Hands-free key', keysOf(HOLD_KEYS), 'None (double tap)'),
        row('Languages (up to 5, e.g. ru, en)', el('input', { value: langs, onchange: function (e) {
          set({ languages: e.target.value.split(',').map(function (x) { return x.trim(); }).filter(Boolean) });
        } })),
        choice('interfaceLanguage', 'Interface language', { auto: 'System', en: 'English', ru: 'Русский' }),
        choice('theme', 'Theme', { auto: 'System', light: 'Light', dark: 'Dark' }),
        choice('pillSpot', 'Pill position', SPOTS),
        toggle('pillIdle', 'Show the pill while idle'),
        toggle('sounds', 'Sounds'),
        toggle('restoreCancelled', 'Type a cancelled dictation back when pressed again soon'),
        S.launchAtLogin ? row('Launch at login', el('input', { type: 'checkbox', checked: S.launchAtLogin.on, onchange: function (e) {
          call('setLaunchAtLogin', { on: e.target.checked }).then(function (r) { S.launchAtLogin = r; render(); }, fail);
        } })) : null,
      ];
    },
    audio: function () {
      return [
        choice('microphoneID', 'Microphone', micOptions(), 'Automatic'),
        toggle('duckMusic', 'Mute music while dictating'),
        row('Microphone test', button(micTesting ? 'Stop' : 'Start', function () {
          micTesting = !micTesting; call('micTest', { on: micTesting }).catch(fail); render();
        })),
        micTesting ? el('div', { 'class': 'meter' }, el('div', { style: 'width:' + Math.round(level * 100) + '%' })) : null,
      ];
    },
    text: function () {
      return [
        choice('textMode', 'Text', { clean: 'Cleaned up', verbatim: 'As spoken' }),
        toggle('styleChat', 'Match the style of chat apps'),
        toggle('styleCode', 'Spoken programming forms when coding'),
        toggle('ideMode', 'Code-aware dictation'),
        toggle('learnCorrections', 'Learn from my corrections (on this PC)'),
        toggle('polishLocalText', 'Polish locally recognised text'),
        toggle('sendContext', 'Send the focused app with cloud requests'),
        toggle('cloudConsent', 'Allow cloud processing'),
      ];
    },
    history: function () {
      return [
        toggle('saveHistory', 'Keep history'),
        choice('historyRetention', 'Keep', { latest500: 'The latest 500', days7: '7 days', days30: '30 days' }),
        toggle('keepRecordings', 'Keep recordings too'),
        el('div', { 'class': 'row' }, el('input', { placeholder: 'Search', value: historyQuery, onchange: function (e) {
          historyQuery = e.target.value; loadHistory();
        } }), button('Clear history', function () {
          if (confirm('Delete the whole history?')) call('historyClear').catch(fail);
        })),
        el('div', { 'class': 'list' }, history.length ? history.map(historyItem) : el('p', { 'class': 'muted', text: 'Nothing yet.' })),
      ];
    },
    dictionary: function () {
      return [
        el('h3', { text: 'Words' }),
        listEditor('words', ['word'], function (v) { return v[0]; }),
        el('h3', { text: 'Replacements' }),
        listEditor('replacements', ['from', 'to'], function (v) { return { from: v[0], to: v[1] }; }),
      ];
    },
    snippets: function () {
      return [
        listEditor('snippets', ['trigger', 'text'], function (v) { return { trigger: v[0], text: v[1] }; }),
        el('div', { 'class': 'row' }, el('label', { text: 'Import snippets from a CSV file' }), button('Choose file…', function () {
          call('snippetsCSVPreview').then(function (r) { csvPreview = r; render(); }, fail);
        })),
        csvPreview ? csvView(csvPreview) : null,
      ];
    },
    instructions: function () {
      var failed = S.instructionKeysFailed || [];
      return [
        failed.length ? el('div', { 'class': 'notice', text: failed.length + ' shortcut(s) are taken by another app.' }) : null,
        listEditor('instructions', ['name', 'instruction'], function (v) { return { name: v[0], instruction: v[1] }; }),
      ];
    },
    models: function () {
      var models = {};
      (S.localModels || []).forEach(function (m) { models[m.model] = m; });
      Object.keys(progress).forEach(function (k) { models[k] = models[k] || { model: k }; });
      return [
        S.localSpeechStatus ? el('p', { 'class': 'muted', text: 'Local speech: ' + S.localSpeechStatus }) : null,
        el('div', { 'class': 'list' }, Object.keys(models).map(function (k) {
          var m = models[k], p = progress[k];
          var state = p ? p.state + (p.total ? ' ' + Math.round(100 * p.done / p.total) + '%' : '') + (p.error ? ' (' + p.error + ')' : '')
            : m.complete ? 'on this PC, ' + bytes(m.bytes) : m.bytes ? 'partly downloaded' : 'not downloaded';
          var busy = p && (p.state === 'downloading' || p.state === 'verifying' || p.state === 'waiting' || p.state === 'connecting');
          return el('div', { 'class': 'item' }, el('b', { text: k }), ' ', el('span', { 'class': 'meta', text: state }),
            el('div', { 'class': 'actions' },
              busy ? button('Stop', function () { call('stopModelDownload', { model: k }).catch(fail); })
                : m.complete ? null : button('Download', function () { call('downloadModel', { model: k }).then(function (r) { show(k + ': ' + r.result); }, fail); }),
              m.bytes ? button('Delete', function () { call('deleteModel', { model: k }).then(reload, fail); }) : null));
        })),
        button('Delete all models', function () { call('deleteModels').then(reload, fail); }),
      ];
    },
    account: function () { return accountView(); },
    stats: function () {
      if (!stats) { call('getStats').then(function (r) { stats = r.days || []; render(); }, function (e) { stats = []; fail(e); }); return [el('p', { text: 'Loading…' })]; }
      var keys = stats.length ? Object.keys(stats[0]) : [];
      return [
        el('table', {}, el('tr', {}, keys.map(function (k) { return el('th', { text: k }); })),
          stats.map(function (d) { return el('tr', {}, keys.map(function (k) { return el('td', { text: JSON.stringify(d[k]) }); })); })),
        el('div', { 'class': 'actions' },
          button('Copy as image', function () { shareStats('copy'); }),
          button('Save as image', function () { shareStats('save'); }),
          button('Reset', function () { if (confirm('Reset the stats?')) call('resetStats').then(function () { stats = null; render(); }, fail); })),
      ];
    },
    updates: function () {
      var u = updateReady || S.updateReady;
      return [
        el('p', { text: 'Version ' + S.version }),
        S.updatesConfigured ? null : el('p', { 'class': 'muted', text: 'Updates are not configured in this build.' }),
        u ? el('p', { text: u.downloading ? 'Downloading ' + u.version + (u.progress != null ? ' ' + Math.round(u.progress * 100) + '%' : '') : 'Version ' + u.version + ' is ready.' }) : null,
        button('Check for updates', function () { call('checkForUpdates').then(function (r) { show('Update check: ' + r.result); }, fail); }),
        u && !u.downloading ? button('Install and restart', function () { call('installUpdate').then(function (r) { show('Install: ' + r.result); }, fail); }, 'primary') : null,
      ];
    },
    privacy: function () {
      var perms = S.permissions || {};
      return [
        el('h3', { text: 'Permissions' }),
        Object.keys(perms).map(function (k) {
          return row(k + ': ' + perms[k], el('span', {}, button('Request', function () {
            call('permissionsRequest', { kind: k }).then(reload, fail);
          }), button('Open settings', function () { call('permissionsOpenPane', { kind: k }).catch(fail); })));
        }),
        el('h3', { text: 'Your data' }),
        el('div', { 'class': 'actions' },
          button('Export diagnostics', function () { call('exportDiagnostics').then(function (r) { show('Export: ' + (r && r.kind)); }, fail); }),
          button('Export recordings', function () { call('exportRecordings').then(function (r) { show('Export: ' + (r && r.kind)); }, fail); }),
          button('Export lists', function () { call('exportLists').then(function (r) { show('Export: ' + r.result); }, fail); }),
          button('Delete all data on this PC', function () {
            if (confirm('Delete the history, recordings, stats and settings on this PC?')) call('deleteAllData').then(reload, fail);
          })),
      ];
    },
    help: function () {
      var text = el('textarea', { placeholder: 'What went wrong?' }), email = el('input', { placeholder: 'Your e-mail for a reply (optional)' });
      var kind = el('select', {}, [['wrong-text', 'Wrong text'], ['missed', 'Missed words'], ['slow', 'Slow'], ['crash', 'Crash'], ['other', 'Other']]
        .map(function (k) { return el('option', { value: k[0], text: k[1] }); }));
      var attach = el('input', { type: 'checkbox', checked: true }), flagged = el('input', { type: 'checkbox' });
      return [
        el('div', { 'class': 'actions' },
          button('Help site', function () { call('openHelpLink', { which: 'site' }).catch(fail); }),
          button('Questions', function () { call('openHelpLink', { which: 'questions' }).catch(fail); }),
          button('Contact support', function () { call('contactSupport', { topic: 'support' }).then(function (r) { show('Support: ' + r.result); }, fail); }),
          button('Plans', function () { call('openPlans').catch(fail); }),
          button('Show the introduction again', function () { call('openOnboarding').catch(fail); })),
        el('h3', { text: 'Report a problem' }), row('Kind', kind), text, row('Attach diagnostics', attach),
        row('Include dictations marked wrong', flagged), email,
        button('Send report', function () {
          call('reportProblem', { kind: kind.value, note: text.value, attachDiagnostics: attach.checked, includeFlagged: flagged.checked, replyEmail: email.value })
            .then(function (r) { show('Report: ' + r.result); }, fail);
        }),
      ];
    },
  };

  function historyItem(it) {
    function act(cmd, args, then) { return function () { call(cmd, Object.assign({ id: it.id }, args || {})).then(then || function () {}, fail); }; }
    return el('div', { 'class': 'item' },
      el('div', { text: it.clean || it.raw }),
      el('div', { 'class': 'meta', text: it.appName + ' · ' + new Date(it.date).toLocaleString() + (it.flagged ? ' · marked wrong' : '') }),
      el('div', { 'class': 'actions' },
        button('Copy', act('historyCopy')),
        it.original ? button('Copy original', act('historyCopy', { which: 'original' })) : null,
        button('Insert again', act('historyInsertAgain')),
        button(it.flagged ? 'Unmark' : 'Recognised wrong', act('historyFlag', { flagged: !it.flagged })),
        button('Add a word…', function () {
          var w = prompt('Word to add to the dictionary');
          if (w) call('historyAddWord', { word: w }).then(function (r) { show('Word: ' + r.result); }, fail);
        }),
        button('Delete', act('historyDelete'))));
  }
  function loadHistory() {
    return call('historyList', { query: historyQuery || null, limit: 100 }).then(function (items) { history = items || []; render(); }, fail);
  }
  function csvView(r) {
    if (r.kind !== 'preview') return el('div', { 'class': 'notice', text: 'Import: ' + r.kind + (r.reason ? ' (' + r.reason + ')' : '') });
    var list = r.preview.snippets || [];
    var triggers = list.map(function (s) { return s.trigger; });
    var box = el('div', { 'class': 'notice' }, el('p', { text: list.length + ' snippet(s) to add.' }),
      list.map(function (s) { return el('div', { 'class': 'item', text: s.trigger + ' → ' + s.text }); }),
      button('Import', function () {
        call('snippetsCSVImport', { id: r.preview.id }).then(function (s) { S.settings = s; csvPreview = null; render(); }, fail);
      }, 'primary'), button('Cancel', function () { csvPreview = null; render(); }));
    call('snippetsCommon', { triggers: triggers }).then(function (flags) {
      var common = triggers.filter(function (_, i) { return flags[i]; });
      if (common.length) box.insertBefore(el('p', { 'class': 'muted', text: 'Common words as triggers: ' + common.join(', ') }), box.firstChild.nextSibling);
    }, function () {});
    return box;
  }
  function shareStats(via) {
    var c = document.createElement('canvas'); c.width = 600; c.height = 200;
    var g = c.getContext('2d'); g.fillStyle = '#fff'; g.fillRect(0, 0, 600, 200); g.fillStyle = '#000'; g.font = '20px sans-serif';
    g.fillText('Selnerex: ' + (stats || []).length + ' day(s) of dictation, ' + (S.wordsToday || 0) + ' words today', 20, 100);
    call('shareStatsImage', { png: c.toDataURL('image/png').split(',')[1], via: via }).then(function (r) { show('Stats image: ' + r.result); }, fail);
  }

  // Account: sign in by e-mail code, profile, export, sync, sign out, delete. The same view serves onboarding.
  function accountView() {
    var a = S.account;
    if (!S.cloudConfigured || !a) return [el('p', { 'class': 'muted', text: 'The account is not available in this build.' })];
    function run(cmd, args) { return function () { call(cmd, args ? args() : {}).then(function (r) { show(cmd + ': ' + r.result); }, fail); }; }
    var out = [];
    if (a.email) out.push(el('p', { text: 'Signed in as ' + a.email + (a.plan ? ' · plan ' + a.plan : '') }));
    else out.push(el('p', { 'class': 'muted', text: 'Not signed in. Dictation works without an account.' }));
    if (a.pendingEmail) {
      var code = el('input', { placeholder: 'Code from the e-mail' });
      out.push(el('div', { 'class': 'row' }, el('label', { text: 'We sent a code to ' + a.pendingEmail }), code,
        button('Verify', run('accountVerify', function () { return { code: code.value }; }), 'primary'),
        button('Resend', run('accountResend')), button('I clicked the link', run('accountCheckLink')), button('Cancel', run('accountCancel'))));
    } else {
      var email = el('input', { placeholder: 'E-mail' });
      out.push(el('div', { 'class': 'row' }, email, button(a.email ? 'Change e-mail' : 'Sign in', run('accountSignIn', function () { return { email: email.value }; }), 'primary')));
    }
    if (route.name === 'window' && a.email) {
      var first = el('input', { placeholder: 'First name', value: a.firstName }), last = el('input', { placeholder: 'Last name', value: a.lastName });
      out.push(el('div', { 'class': 'row' }, first, last, button('Save', run('accountProfile', function () { return { firstName: first.value, lastName: last.value }; }))));
      if (a.sync) out.push(el('p', { 'class': 'muted', text: 'Sync: ' + a.sync.status + (a.sync.error ? ' (' + a.sync.error + ')' : '') }));
      out.push(el('div', { 'class': 'actions' },
        a.canSync ? button('Sync now', run('syncNow')) : null,
        button('Export my data', run('accountExport')),
        button('Sign out', run('accountSignOut')),
        button('Delete account', function () { if (confirm('Delete your account and its data?')) run('accountDelete')(); })));
    }
    if (a.notice) out.push(el('div', { 'class': 'notice', text: a.notice }));
    return out;
  }

  // The frameless windows' own controls: minimise, maximise, close, and a bar to drag them by.
  function chromeBar() {
    return window.__sdrWindow ? el('div', { 'class': 'chrome', onmousedown: function (e) { if (e.target === e.currentTarget) window.__sdrWindow.startDrag(); } },
      button('—', function () { window.__sdrWindow.control('minimize'); }),
      button('▢', function () { window.__sdrWindow.control('maximize'); }),
      button('✕', function () { window.__sdrWindow.control('close'); })) : null;
  }

  function windowView() {
    var body = (sections[section] || sections.general)();
    return [chromeBar(), el('div', { 'class': 'layout' },
      el('nav', {}, SECTIONS.map(function (s) {
        return el('a', { href: '#', 'class': s[0] === section ? 'on' : null, text: s[1], onclick: function (e) { e.preventDefault(); go(s[0]); } });
      })),
      el('main', {}, el('h2', { text: (SECTIONS.filter(function (s) { return s[0] === section; })[0] || SECTIONS[0])[1] }),
        notice ? el('div', { 'class': 'notice', text: notice }) : null, body))];
  }
  function go(s) {
    if (section === 'audio' && s !== 'audio' && micTesting) { micTesting = false; call('micTest', { on: false }).catch(function () {}); }
    section = s; notice = ''; stats = null;
    if (s === 'history') loadHistory();
    render();
    var focus = route.params.get('focus');
    if (focus) { var f = document.getElementById(focus); if (f) f.focus(); }
  }

  // -------------------------------------------------------------- menu role

  function menuView() {
    var last = S.lastDictation || {};
    var u = updateReady || S.updateReady;
    function action(a) { return function () { call('menuAction', { action: a }).catch(fail); }; }
    function sub(open) {
      return function (e) {
        var r = e.currentTarget.getBoundingClientRect();
        call('submenu', { open: open, row: { top: r.top, height: r.height }, focus: e.detail === 0 }).catch(fail);
      };
    }
    return el('div', { 'class': 'menu' },
      last.preview ? el('div', { 'class': 'item muted', style: 'padding:4px 14px', text: '“' + last.preview + '”' }) : null,
      el('button', { text: 'Paste last dictation', disabled: !last.available, onclick: action('pasteLast') }),
      el('button', { text: 'Copy last dictation', disabled: !last.preview, onclick: action('copyLast') }),
      el('button', { text: 'Paste it as said', disabled: !last.preview, onclick: action('replaceAsSaid') }),
      el('hr'),
      button('Microphone ▸', sub('mic')),
      button('Languages ▸', sub('langs')),
      button('Hide the pill for an hour', function () { call('hidePillForAnHour').catch(fail); }),
      el('hr'),
      button('Settings…', function () { call('openWindow', {}).catch(fail); }),
      u && !u.downloading ? button('Install update ' + u.version, function () { call('installUpdate').catch(fail); })
        : button('Check for updates', function () { call('checkForUpdates').catch(fail); }),
      button('Help', function () { call('openHelpLink', { which: 'site' }).catch(fail); }),
      el('hr'),
      button('Quit Selnerex', action('quit')));
  }

  // ----------------------------------------------------------- submenu role

  var submenuOpen = null;
  function submenuView() {
    var items;
    if (submenuOpen === 'langs') {
      var chosen = S.settings.languages || [];
      items = Object.keys(LANGS).map(function (k) {
        var onNow = chosen.indexOf(k) >= 0;
        return button((onNow ? '✓ ' : '   ') + LANGS[k], function () {
          set({ languages: onNow ? chosen.filter(function (x) { return x !== k; }) : chosen.concat([k]) });
        });
      });
    } else {
      var mics = [{ id: null, name: 'Automatic' }].concat(S.microphones || []);
      items = mics.map(function (m) {
        return button((S.settings.microphoneID == m.id ? '✓ ' : '   ') + m.name, function () { set({ microphoneID: m.id }); });
      });
    }
    return el('div', { 'class': 'menu' }, button('‹ Back', function () { call('submenuBack').catch(fail); }), el('hr'), items);
  }

  // -------------------------------------------------------- onboarding role

  var step = 0, capture = null, holdDown = false, tried = null;
  function onboardingView() {
    function next() { setStep(step + 1); }
    var views = [
      function () { return [el('h2', { text: 'Welcome to Selnerex' }), el('p', { text: 'Hold a key, speak, and the text is typed where you are.' }), button('Start', next, 'primary')]; },
      function () {
        var mic = (S.permissions || {}).microphone;
        return [el('h2', { text: 'Microphone access' }), el('p', { text: 'Microphone: ' + (mic || 'unknown') }),
          button('Allow', function () { call('permissionsRequest', { kind: 'microphone' }).then(reload, fail); }), ' ', button('Next', next, 'primary')];
      },
      function () {
        return [el('h2', { text: 'Check your microphone' }), el('p', { text: 'Say something.' }),
          el('div', { 'class': 'meter' }, el('div', { style: 'width:' + Math.round(level * 100) + '%' })),
          choice('microphoneID', 'Microphone', micOptions(), 'Automatic'), button('Next', next, 'primary')];
      },
      function () {
        return [el('h2', { text: 'Your dictation key' }), el('p', { text: 'Hold ' + keyName(S.settings.holdKey) + ' while you speak.' + (holdDown ? ' (held)' : '') }),
          capture ? el('p', { 'class': 'muted', text: capture }) : null,
          button('Choose another key', function () {
            call('keyCapture', { on: true }).then(function (r) { capture = r === 'on' ? 'Press the key you want…' : 'Unavailable: ' + r; render(); }, fail);
          }), ' ', button('Next', next, 'primary')];
      },
      function () {
        return [el('h2', { text: 'Try it' }), el('p', { text: 'Hold ' + keyName(S.settings.holdKey) + ', say a sentence, and let go.' }),
          tried ? el('div', { 'class': 'notice', text: tried.text || JSON.stringify(tried) }) : null, button('Next', next, 'primary')];
      },
      function () { return [el('h2', { text: 'Account (optional)' }), accountView(), button(S.account && S.account.email ? 'Next' : 'Skip', next, 'primary')]; },
      function () {
        return [el('h2', { text: 'All set' }), el('p', { text: 'Selnerex waits in the tray.' }),
          button('Finish', function () { call('finishOnboarding').then(function (s) { S.settings = s; }, fail); }, 'primary')];
      },
    ];
    return [chromeBar(), el('div', { 'class': 'page' }, notice ? el('div', { 'class': 'notice', text: notice }) : null, views[Math.min(step, views.length - 1)]())];
  }
  function setStep(n) {
    if (step === 2 && n !== 2) call('micTest', { on: false }).catch(function () {});
    if (n === 2) call('micTest', { on: true }).catch(fail);
    step = n; notice = '';
    set({ onboardingStep: n });
  }

  // ------------------------------------------------------------- plans role

  var billing = null, referral = null;
  function plansView() {
    var currency = el('select', {}, el('option', { value: 'usd', text: 'USD' }), el('option', { value: 'rub', text: 'RUB' }));
    var restore = el('input', { placeholder: 'Purchase code' }), refCode = el('input', { placeholder: 'Friend’s code' });
    function checkout(plan, period) {
      return button(plan + ' ' + period, function () {
        // The checkout page opens in the browser (WebView2 hands a new window outside).
        call('billingCheckout', { plan: plan, period: period, currency: currency.value }).then(function (r) {
          if (r && r.url) window.open(r.url, '_blank'); else show('Checkout unavailable');
        }, fail);
      });
    }
    return [chromeBar(), el('div', { 'class': 'page' }, el('h2', { text: 'Plans' }), notice ? el('div', { 'class': 'notice', text: notice }) : null,
      el('p', { text: billing ? 'Your plan: ' + (billing.plan || 'free') + (billing.currentPeriodEnd ? ' until ' + new Date(billing.currentPeriodEnd).toLocaleDateString() : '') : 'Loading…' }),
      row('Currency', currency),
      el('div', { 'class': 'actions' }, checkout('pro', 'monthly'), checkout('pro', 'yearly'), checkout('growth', 'monthly'), checkout('growth', 'yearly')),
      el('div', { 'class': 'row' }, restore, button('Restore a purchase', function () {
        call('billingRestore', { code: restore.value }).then(function (r) { billing = r || billing; show('Restored'); }, fail);
      })),
      el('h3', { text: 'Invite friends' }),
      referral ? el('p', { text: 'Your code: ' + referral.code + (referral.link ? ' · ' + referral.link : '') }) : null,
      referral ? button('Copy the link', function () { call('referralShare', { via: 'copy' }).then(function () { show('Copied'); }, fail); }) : null,
      referral && referral.canApply ? el('div', { 'class': 'row' }, refCode, button('Apply', function () {
        call('referralApply', { code: refCode.value }).then(function (r) { billing = r || billing; loadPlans(); show('Applied'); }, fail);
      })) : null,
      button('Contact support', function () { call('contactSupport', { topic: 'billing' }).catch(fail); }))];
  }

  // ------------------------------------------------------------------ common

  function render() {
    var view = { menu: menuView, submenu: submenuView, onboarding: onboardingView, plans: plansView }[route.name] || windowView;
    var scroll = document.querySelector('main') && document.querySelector('main').scrollTop;
    app.textContent = '';
    add(app, view());
    if (scroll) document.querySelector('main').scrollTop = scroll;
    if (route.name === 'menu') call('resizeMenu', { height: document.body.scrollHeight }).catch(function () {});
    if (route.name === 'submenu') call('submenuHeight', { height: document.body.scrollHeight }).catch(function () {});
  }
  // The page's colours follow the Theme setting; 'auto' follows the system.
  function applyTheme() {
    var t = (S.settings && S.settings.theme) || window.__sdrTheme || 'auto';
    document.documentElement.dataset.theme = t === 'auto'
      ? (window.matchMedia && window.matchMedia('(prefers-color-scheme: light)').matches ? 'light' : 'dark') : t;
  }
  function reload() {
    return call('getState').then(function (s) {
      S = s;
      applyTheme();
      document.documentElement.lang = s.lang || 'en';
      if (route.name === 'onboarding' && !route.params.get('step')) step = s.settings.onboardingStep || 0;
      render();
    }, fail);
  }

  on.settings = function (e) { S.settings = e.settings; applyTheme(); render(); };
  on.microphones = function (e) { if (e.microphones) S.microphones = e.microphones; render(); };
  on.account = function (e) { S.account = e.account; render(); };
  on.updateReady = function (e) { updateReady = S.updateReady = e.update; render(); };
  on.modelProgress = function (e) { progress[e.progress.model] = e.progress; if (e.progress.state === 'ready') reload(); else render(); };
  on.micLevel = function (e) { level = e.level; render(); };
  on.holdKey = function (e) { holdDown = e.down; render(); };
  on.keyCapture = function (e) {
    var c = e.capture;
    capture = c.kind === 'accepted' ? null : c.kind === 'rejected' ? 'That key can’t be used (' + c.reason + '). Try another.' : null;
    if (c.kind === 'accepted') set({ holdKey: c.key }); else render();
  };
  on.tryDictation = function (e) { tried = e.result; render(); };
  on.instructionKeys = function (e) { S.instructionKeysFailed = e.failed; render(); };
  ['historyAdded', 'historyRemoved', 'historyChanged', 'historyCleared', 'historyPruned'].forEach(function (t) {
    on[t] = function () { if (section === 'history') loadHistory(); };
  });
  on.openSection = function (e) { route.params.set('focus', e.focus || ''); go(e.section); };
  on.openSettingsPage = function (e) { go(e.page); };
  on.openHelpSheet = function (e) { section = 'help'; show('Help: ' + e.sheet); };
  on.submenuShow = function (e) { submenuOpen = e.open; render(); };
  // A closed window only hides: the mic test it ran stops, and starts again when it shows at that step.
  on.hidden = function () {
    if (micTesting || route.name === 'onboarding') call('micTest', { on: false }).catch(function () {});
    micTesting = false;
  };
  on.shown = function () {
    reload();
    if (route.name === 'onboarding' && step === 2) call('micTest', { on: true }).catch(fail);
  };

  window.addEventListener('hashchange', function () {
    route = parseRoute();
    if (route.name === 'window') go(route.params.get('section') || route.params.get('page') || section);
    if (route.name === 'onboarding' && route.params.get('step')) {
      step = +route.params.get('step');
      call('micTest', { on: step === 2 }).catch(function () {});
    }
    reload();
  });

  if (route.name === 'onboarding') step = +(route.params.get('step') || 0);
  // The plans' status is read whenever the window comes forward: it may have changed since.
  function loadPlans() {
    call('billingStatus').then(function (r) { billing = r || {}; render(); }, fail);
    call('referralStatus').then(function (r) { referral = r; render(); }, function () {});
  }
  window.addEventListener('focus', function () { if (route.name === 'plans') loadPlans(); });

  reload().then(function () {
    if (route.name === 'window' && section === 'history') loadHistory();
    if (route.name === 'plans') loadPlans();
  });
})();
