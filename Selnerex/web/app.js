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
  var LANGS = { en: 'English', ru: 'Русский', de: 'Deutsch', fr: 'Français', es: 'Español', it: 'Italiano', pt: 'Português',
    uk: 'Українська', pl: 'Polski', tr: 'Türkçe', nl: 'Nederlands', ja: '日本語', zh: '中文', ko: '한국어' };
  var SECTIONS = ['general', 'audio', 'text', 'history', 'dictionary', 'snippets', 'instructions', 'models', 'account',
    'stats', 'updates', 'privacy', 'help'];
  // The page's own strings in the two interface languages; the app hands over which one (State → lang).
  // sections, spots, keys and fields name those lists' items; codes word the values the app sends (see
  // wording), which English shows as they come.
  var T = {
    en: {
      sections: { general: 'General', audio: 'Microphone', text: 'Text', history: 'History', dictionary: 'Dictionary',
        snippets: 'Snippets', instructions: 'Instructions', models: 'Local models', account: 'Account', stats: 'Stats',
        updates: 'Updates', privacy: 'Privacy and data', help: 'Help' },
      spots: { tl: 'Top left', tc: 'Top center', tr: 'Top right', ml: 'Middle left', mr: 'Middle right',
        bl: 'Bottom left', bc: 'Bottom center', br: 'Bottom right' },
      keys: { rightOption: 'Right Alt', rightCommand: 'Right Win', leftOption: 'Left Alt', leftCommand: 'Left Win',
        leftControl: 'Left Ctrl', rightControl: 'Right Ctrl', leftShift: 'Left Shift', rightShift: 'Right Shift',
        mouse3: 'Middle mouse button', mouse4: 'Mouse button 4', mouse5: 'Mouse button 5', fn: 'Fn' },
      fields: { word: 'word', from: 'from', to: 'to', trigger: 'trigger', text: 'text', name: 'name', instruction: 'instruction' },
      failed: 'Failed: {1}', none: 'None', gb: '{1} GB', mb: '{1} MB', remove: 'Remove', add: 'Add', loading: 'Loading…',
      holdKey: 'Hold to dictate', handsFreeKey: 'Hands-free key', noneDoubleTap: 'None (double tap)',
      languages: 'Languages (up to 5, e.g. ru, en)', interfaceLanguage: 'Interface language', system: 'System',
      theme: 'Theme', light: 'Light', dark: 'Dark', pillSpot: 'Pill position', pillIdle: 'Show the pill while idle',
      sounds: 'Sounds', restoreCancelled: 'Type a cancelled dictation back when pressed again soon', launchAtLogin: 'Launch at login',
      microphone: 'Microphone', automatic: 'Automatic', duckMusic: 'Mute music while dictating', micTest: 'Microphone test',
      start: 'Start', stop: 'Stop',
      textMode: 'Text', clean: 'Cleaned up', verbatim: 'As spoken', styleChat: 'Match the style of chat apps',
      styleCode: 'Spoken programming forms when coding', ideMode: 'Code-aware dictation',
      learnCorrections: 'Learn from my corrections (on this PC)', polishLocalText: 'Polish locally recognised text',
      sendContext: 'Send the focused app with cloud requests', cloudConsent: 'Allow cloud processing',
      saveHistory: 'Keep history', keep: 'Keep', latest500: 'The latest 500', days7: '7 days', days30: '30 days',
      keepRecordings: 'Keep recordings too', search: 'Search', clearHistory: 'Clear history',
      clearHistoryAsk: 'Delete the whole history?', nothingYet: 'Nothing yet.', markedWrong: ' · marked wrong',
      copy: 'Copy', copyOriginal: 'Copy original', insertAgain: 'Insert again', unmark: 'Unmark', flag: 'Recognised wrong',
      addWord: 'Add a word…', addWordAsk: 'Word to add to the dictionary', word: 'Word: {1}', del: 'Delete',
      words: 'Words', replacements: 'Replacements', csvImport: 'Import snippets from a CSV file', chooseFile: 'Choose file…',
      imported: 'Import: {1}', toAdd: '{1} snippet(s) to add.', importIt: 'Import', cancel: 'Cancel',
      commonTriggers: 'Common words as triggers: {1}', keysTaken: '{1} shortcut(s) are taken by another app.',
      localSpeech: 'Local speech: {1}', onThisPC: 'on this PC, {1}', partly: 'partly downloaded', notDownloaded: 'not downloaded',
      download: 'Download', deleteModels: 'Delete all models',
      copyImage: 'Copy as image', saveImage: 'Save as image', reset: 'Reset', resetStatsAsk: 'Reset the stats?',
      statsImage: 'Stats image: {1}', statsLine: 'Selnerex: {1} day(s) of dictation, {2} words today',
      version: 'Version {1}', updatesOff: 'Updates are not configured in this build.', downloading: 'Downloading {1}',
      updateReady: 'Version {1} is ready.', checkUpdates: 'Check for updates', updateCheck: 'Update check: {1}',
      installRestart: 'Install and restart', install: 'Install: {1}',
      permissions: 'Permissions', request: 'Request', openSettings: 'Open settings', yourData: 'Your data',
      exportDiagnostics: 'Export diagnostics', exportRecordings: 'Export recordings', exportLists: 'Export lists',
      exported: 'Export: {1}', deleteAll: 'Delete all data on this PC',
      deleteAllAsk: 'Delete the history, recordings, stats and settings on this PC?',
      whatWrong: 'What went wrong?', replyEmail: 'Your e-mail for a reply (optional)', wrongText: 'Wrong text',
      missed: 'Missed words', slow: 'Slow', crash: 'Crash', other: 'Other', helpSite: 'Help site', questions: 'Questions',
      contactSupport: 'Contact support', support: 'Support: {1}', plans: 'Plans', introAgain: 'Show the introduction again',
      reportProblem: 'Report a problem', kind: 'Kind', attachDiagnostics: 'Attach diagnostics',
      includeFlagged: 'Include dictations marked wrong', sendReport: 'Send report', report: 'Report: {1}',
      noAccount: 'The account is not available in this build.', signedInAs: 'Signed in as {1}', planIs: ' · plan {1}',
      notSignedIn: 'Not signed in. Dictation works without an account.', emailCode: 'Code from the e-mail',
      codeSent: 'We sent a code to {1}', verify: 'Verify', resend: 'Resend', clickedLink: 'I clicked the link',
      email: 'E-mail', changeEmail: 'Change e-mail', signIn: 'Sign in', firstName: 'First name', lastName: 'Last name',
      save: 'Save', sync: 'Sync: {1}', syncNow: 'Sync now', exportMine: 'Export my data', signOut: 'Sign out',
      deleteAccount: 'Delete account', deleteAccountAsk: 'Delete your account and its data?',
      pasteLast: 'Paste last dictation', copyLast: 'Copy last dictation', asSaid: 'Paste it as said',
      micMenu: 'Microphone ▸', langsMenu: 'Languages ▸', hidePill: 'Hide the pill for an hour', settings: 'Settings…',
      installUpdate: 'Install update {1}', help: 'Help', quit: 'Quit Selnerex', back: '‹ Back',
      welcome: 'Welcome to Selnerex', welcomeText: 'Hold a key, speak, and the text is typed where you are.',
      micAccess: 'Microphone access', micIs: 'Microphone: {1}', unknown: 'unknown', allow: 'Allow', next: 'Next',
      checkMic: 'Check your microphone', saySomething: 'Say something.', yourKey: 'Your dictation key',
      holdWhile: 'Hold {1} while you speak.', held: ' (held)', otherKey: 'Choose another key',
      pressKey: 'Press the key you want…', unavailable: 'Unavailable: {1}', keyRejected: 'That key can’t be used ({1}). Try another.',
      tryIt: 'Try it', trySay: 'Hold {1}, say a sentence, and let go.', accountOptional: 'Account (optional)', skip: 'Skip',
      allSet: 'All set', inTray: 'Selnerex waits in the tray.', finish: 'Finish',
      noCheckout: 'Checkout unavailable', yourPlan: 'Your plan: {1}', until: ' until {1}', currency: 'Currency',
      purchaseCode: 'Purchase code', restore: 'Restore a purchase', restored: 'Restored', invite: 'Invite friends',
      yourCode: 'Your code: {1}', copyLink: 'Copy the link', copied: 'Copied', friendCode: 'Friend’s code', apply: 'Apply',
      applied: 'Applied', helpSheet: 'Help: {1}', quoted: '“{1}”',
    },
    ru: {
      sections: { general: 'Общие', audio: 'Микрофон', text: 'Текст', history: 'История', dictionary: 'Словарь',
        snippets: 'Шаблоны', instructions: 'Инструкции', models: 'Локальные модели', account: 'Аккаунт', stats: 'Статистика',
        updates: 'Обновления', privacy: 'Конфиденциальность и данные', help: 'Помощь' },
      spots: { tl: 'Вверху слева', tc: 'Вверху по центру', tr: 'Вверху справа', ml: 'Посередине слева', mr: 'Посередине справа',
        bl: 'Внизу слева', bc: 'Внизу по центру', br: 'Внизу справа' },
      keys: { rightOption: 'Alt справа', rightCommand: 'Win справа', leftOption: 'Alt слева', leftCommand: 'Win слева',
        leftControl: 'Ctrl слева', rightControl: 'Ctrl справа', leftShift: 'Shift слева', rightShift: 'Shift справа',
        mouse3: 'Средняя кнопка мыши', mouse4: 'Кнопка мыши 4', mouse5: 'Кнопка мыши 5', fn: 'Fn' },
      fields: { word: 'слово', from: 'что заменить', to: 'на что', trigger: 'фраза', text: 'текст', name: 'название', instruction: 'инструкция' },
      codes: { started: 'запущено', unavailable: 'недоступно', opened: 'открыто', failed: 'не удалось', saved: 'сохранено',
        copied: 'скопировано', cancelled: 'отменено', added: 'добавлено', known: 'уже есть', full: 'список полон',
        invalid: 'не подходит', busy: 'занято', granted: 'разрешено', denied: 'запрещено', microphone: 'Микрофон',
        accessibility: 'Специальные возможности', speech: 'Распознавание речи', downloading: 'скачивается',
        verifying: 'проверяется', waiting: 'ждёт', paused: 'на паузе', ready: 'готова', connecting: 'подключение',
        off: 'выключена', idle: 'ожидает', syncing: 'идёт', error: 'ошибка', monthly: 'помесячно', yearly: 'на год',
        free: 'бесплатный', sent: 'отправлено', rateLimited: 'слишком много попыток, попробуйте позже',
        invalidEmail: 'неверный адрес', invalidCode: 'неверный код', nothingPending: 'вход не начат', pending: 'ждёт подтверждения',
        signedIn: 'вход выполнен', signedOut: 'выход выполнен', signInRequired: 'нужно войти', deleted: 'удалено',
        notConfigured: 'не настроено', offline: 'нет сети', planRequired: 'нужен тариф', linkExpired: 'ссылка устарела',
        linkFailed: 'ссылка не сработала', synced: 'синхронизировано' },
      failed: 'Ошибка: {1}', none: 'Нет', gb: '{1} ГБ', mb: '{1} МБ', remove: 'Удалить', add: 'Добавить', loading: 'Загрузка…',
      holdKey: 'Удерживать для диктовки', handsFreeKey: 'Клавиша диктовки без рук', noneDoubleTap: 'Нет (двойное нажатие)',
      languages: 'Языки (до 5, например ru, en)', interfaceLanguage: 'Язык интерфейса', system: 'Как в системе',
      theme: 'Тема', light: 'Светлая', dark: 'Тёмная', pillSpot: 'Положение индикатора', pillIdle: 'Показывать индикатор в простое',
      sounds: 'Звуки', restoreCancelled: 'Возвращать отменённую диктовку, если вскоре нажать снова', launchAtLogin: 'Запускать при входе в Windows',
      microphone: 'Микрофон', automatic: 'Авто', duckMusic: 'Приглушать музыку во время диктовки', micTest: 'Проверка микрофона',
      start: 'Начать', stop: 'Остановить',
      textMode: 'Текст', clean: 'Отшлифованный', verbatim: 'Как сказано', styleChat: 'Подстраиваться под стиль мессенджеров',
      styleCode: 'Понимать программистские обороты при написании кода', ideMode: 'Диктовка с учётом кода',
      learnCorrections: 'Учиться на моих исправлениях (на этом компьютере)', polishLocalText: 'Шлифовать текст, распознанный на этом компьютере',
      sendContext: 'Сообщать облаку, в каком приложении вы диктуете', cloudConsent: 'Разрешить обработку в облаке',
      saveHistory: 'Хранить историю', keep: 'Хранить', latest500: 'Последние 500', days7: '7 дней', days30: '30 дней',
      keepRecordings: 'Хранить и аудиозаписи', search: 'Поиск', clearHistory: 'Очистить историю',
      clearHistoryAsk: 'Удалить всю историю?', nothingYet: 'Пока пусто.', markedWrong: ' · распознано неверно',
      copy: 'Скопировать', copyOriginal: 'Скопировать исходный текст', insertAgain: 'Вставить снова', unmark: 'Снять отметку', flag: 'Распознано неверно',
      addWord: 'Добавить слово…', addWordAsk: 'Слово для словаря', word: 'Слово: {1}', del: 'Удалить',
      words: 'Слова', replacements: 'Замены', csvImport: 'Импорт шаблонов из файла CSV', chooseFile: 'Выбрать файл…',
      imported: 'Импорт: {1}', toAdd: 'Шаблонов к добавлению: {1}.', importIt: 'Импортировать', cancel: 'Отмена',
      commonTriggers: 'Обычные слова в качестве фраз: {1}', keysTaken: 'Сочетаний клавиш, занятых другими приложениями: {1}.',
      localSpeech: 'Локальное распознавание: {1}', onThisPC: 'на этом компьютере, {1}', partly: 'скачана частично', notDownloaded: 'не скачана',
      download: 'Скачать', deleteModels: 'Удалить все модели',
      copyImage: 'Скопировать картинкой', saveImage: 'Сохранить картинкой', reset: 'Сбросить', resetStatsAsk: 'Сбросить статистику?',
      statsImage: 'Картинка статистики: {1}', statsLine: 'Selnerex: дней с диктовкой — {1}, слов сегодня — {2}',
      version: 'Версия {1}', updatesOff: 'В этой сборке обновления не настроены.', downloading: 'Скачивается {1}',
      updateReady: 'Версия {1} готова к установке.', checkUpdates: 'Проверить обновления', updateCheck: 'Проверка обновлений: {1}',
      installRestart: 'Установить и перезапустить', install: 'Установка: {1}',
      permissions: 'Разрешения', request: 'Запросить', openSettings: 'Открыть параметры', yourData: 'Ваши данные',
      exportDiagnostics: 'Экспортировать диагностику', exportRecordings: 'Экспортировать записи', exportLists: 'Экспортировать списки',
      exported: 'Экспорт: {1}', deleteAll: 'Удалить все данные на этом компьютере',
      deleteAllAsk: 'Удалить историю, записи, статистику и настройки на этом компьютере?',
      whatWrong: 'Что пошло не так?', replyEmail: 'Ваш e-mail для ответа (необязательно)', wrongText: 'Не те слова',
      missed: 'Пропущены слова', slow: 'Медленно', crash: 'Сбой', other: 'Другое', helpSite: 'Сайт справки', questions: 'Вопросы и ответы',
      contactSupport: 'Написать в поддержку', support: 'Поддержка: {1}', plans: 'Тарифы', introAgain: 'Показать знакомство снова',
      reportProblem: 'Сообщить о проблеме', kind: 'Что случилось', attachDiagnostics: 'Приложить диагностику',
      includeFlagged: 'Приложить диктовки с отметкой «Распознано неверно»', sendReport: 'Отправить отчёт', report: 'Отчёт: {1}',
      noAccount: 'В этой сборке аккаунт недоступен.', signedInAs: 'Вы вошли как {1}', planIs: ' · тариф {1}',
      notSignedIn: 'Вы не вошли. Диктовка работает и без аккаунта.', emailCode: 'Код из письма',
      codeSent: 'Мы отправили код на {1}', verify: 'Подтвердить', resend: 'Отправить снова', clickedLink: 'Ссылка из письма открыта',
      email: 'E-mail', changeEmail: 'Сменить e-mail', signIn: 'Войти', firstName: 'Имя', lastName: 'Фамилия',
      save: 'Сохранить', sync: 'Синхронизация: {1}', syncNow: 'Синхронизировать', exportMine: 'Экспортировать мои данные', signOut: 'Выйти',
      deleteAccount: 'Удалить аккаунт', deleteAccountAsk: 'Удалить аккаунт и его данные?',
      pasteLast: 'Вставить последнюю диктовку', copyLast: 'Скопировать последнюю диктовку', asSaid: 'Вставить как сказано',
      micMenu: 'Микрофон ▸', langsMenu: 'Языки ▸', hidePill: 'Скрыть индикатор на час', settings: 'Настройки…',
      installUpdate: 'Установить обновление {1}', help: 'Справка', quit: 'Выйти из Selnerex', back: '‹ Назад',
      welcome: 'Добро пожаловать в Selnerex', welcomeText: 'Держите клавишу, говорите — и текст появится там, где вы печатаете.',
      micAccess: 'Доступ к микрофону', micIs: 'Микрофон: {1}', unknown: 'неизвестно', allow: 'Разрешить', next: 'Далее',
      checkMic: 'Проверьте микрофон', saySomething: 'Скажите что-нибудь.', yourKey: 'Клавиша диктовки',
      holdWhile: 'Держите {1}, пока говорите.', held: ' (нажата)', otherKey: 'Выбрать другую клавишу',
      pressKey: 'Нажмите нужную клавишу…', unavailable: 'Недоступно: {1}', keyRejected: 'Эту клавишу нельзя использовать ({1}). Выберите другую.',
      tryIt: 'Попробуйте', trySay: 'Держите {1}, скажите фразу и отпустите.', accountOptional: 'Аккаунт (необязательно)', skip: 'Пропустить',
      allSet: 'Всё готово', inTray: 'Selnerex ждёт в области уведомлений.', finish: 'Готово',
      noCheckout: 'Оплата недоступна', yourPlan: 'Ваш тариф: {1}', until: ' до {1}', currency: 'Валюта',
      purchaseCode: 'Код покупки', restore: 'Восстановить покупку', restored: 'Восстановлено', invite: 'Пригласите друзей',
      yourCode: 'Ваш код: {1}', copyLink: 'Скопировать ссылку', copied: 'Скопировано', friendCode: 'Код друга', apply: 'Применить',
      applied: 'Применено', helpSheet: 'Справка: {1}', quoted: '«{1}»',
    },
  };
  function L() { return T[S.lang] || T.en; }
  // t('key', a, b): the string in the page's language, with {1}, {2} filled from the rest.
  function t(key) {
    var s = L()[key];
    for (var i = 1; i < arguments.length; i++) s = s.split('{' + i + '}').join(arguments[i]);
    return s;
  }
  function wording(c) { return (L().codes || {})[c] || c; }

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
  function fail(e) { show(t('failed', wording(e && e.message || e))); }
  function keyName(k) { return L().keys[k] || (k ? k.toUpperCase() : t('none')); }
  function bytes(n) { return n >= 1e9 ? t('gb', (n / 1e9).toFixed(1)) : t('mb', (n / 1e6).toFixed(0)); }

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
    var inputs = fields.map(function (f) { return el('input', { placeholder: L().fields[f] }); });
    return el('div', { 'class': 'list' },
      items.map(function (it, i) {
        return el('div', { 'class': 'item row' }, el('label', { text: typeof it === 'string' ? it : fields.map(function (f) { return it[f]; }).join(' → ') }),
          button(t('remove'), function () { var p = {}; p[key] = items.filter(function (_, j) { return j !== i; }); set(p); }));
      }),
      el('div', { 'class': 'row' }, inputs, button(t('add'), function () {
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
        choice('holdKey', t('holdKey'), keysOf(HOLD_KEYS)),
        choice('handsFreeKey', t('handsFreeKey'), keysOf(HOLD_KEYS), t('noneDoubleTap')),
        row(t('languages'), el('input', { value: langs, onchange: function (e) {
          set({ languages: e.target.value.split(',').map(function (x) { return x.trim(); }).filter(Boolean) });
        } })),
        choice('interfaceLanguage', t('interfaceLanguage'), { auto: t('system'), en: 'English', ru: 'Русский' }),
        choice('theme', t('theme'), { auto: t('system'), light: t('light'), dark: t('dark') }),
        choice('pillSpot', t('pillSpot'), L().spots),
        toggle('pillIdle', t('pillIdle')),
        toggle('sounds', t('sounds')),
        toggle('restoreCancelled', t('restoreCancelled')),
        S.launchAtLogin ? row(t('launchAtLogin'), el('input', { type: 'checkbox', checked: S.launchAtLogin.on, onchange: function (e) {
          call('setLaunchAtLogin', { on: e.target.checked }).then(function (r) { S.launchAtLogin = r; render(); }, fail);
        } })) : null,
      ];
    },
    audio: function () {
      return [
        choice('microphoneID', t('microphone'), micOptions(), t('automatic')),
        toggle('duckMusic', t('duckMusic')),
        row(t('micTest'), button(micTesting ? t('stop') : t('start'), function () {
          micTesting = !micTesting; call('micTest', { on: micTesting }).catch(fail); render();
        })),
        micTesting ? el('div', { 'class': 'meter' }, el('div', { style: 'width:' + Math.round(level * 100) + '%' })) : null,
      ];
    },
    text: function () {
      return [
        choice('textMode', t('textMode'), { clean: t('clean'), verbatim: t('verbatim') }),
        toggle('styleChat', t('styleChat')),
        toggle('styleCode', t('styleCode')),
        toggle('ideMode', t('ideMode')),
        toggle('learnCorrections', t('learnCorrections')),
        toggle('polishLocalText', t('polishLocalText')),
        toggle('sendContext', t('sendContext')),
        toggle('cloudConsent', t('cloudConsent')),
      ];
    },
    history: function () {
      return [
        toggle('saveHistory', t('saveHistory')),
        choice('historyRetention', t('keep'), { latest500: t('latest500'), days7: t('days7'), days30: t('days30') }),
        toggle('keepRecordings', t('keepRecordings')),
        el('div', { 'class': 'row' }, el('input', { placeholder: t('search'), value: historyQuery, onchange: function (e) {
          historyQuery = e.target.value; loadHistory();
        } }), button(t('clearHistory'), function () {
          if (confirm(t('clearHistoryAsk'))) call('historyClear').catch(fail);
        })),
        el('div', { 'class': 'list' }, history.length ? history.map(historyItem) : el('p', { 'class': 'muted', text: t('nothingYet') })),
      ];
    },
    dictionary: function () {
      return [
        el('h3', { text: t('words') }),
        listEditor('words', ['word'], function (v) { return v[0]; }),
        el('h3', { text: t('replacements') }),
        listEditor('replacements', ['from', 'to'], function (v) { return { from: v[0], to: v[1] }; }),
      ];
    },
    snippets: function () {
      return [
        listEditor('snippets', ['trigger', 'text'], function (v) { return { trigger: v[0], text: v[1] }; }),
        el('div', { 'class': 'row' }, el('label', { text: t('csvImport') }), button(t('chooseFile'), function () {
          call('snippetsCSVPreview').then(function (r) { csvPreview = r; render(); }, fail);
        })),
        csvPreview ? csvView(csvPreview) : null,
      ];
    },
    instructions: function () {
      var failed = S.instructionKeysFailed || [];
      return [
        failed.length ? el('div', { 'class': 'notice', text: t('keysTaken', failed.length) }) : null,
        listEditor('instructions', ['name', 'instruction'], function (v) { return { name: v[0], instruction: v[1] }; }),
      ];
    },
    models: function () {
      var models = {};
      (S.localModels || []).forEach(function (m) { models[m.model] = m; });
      Object.keys(progress).forEach(function (k) { models[k] = models[k] || { model: k }; });
      return [
        S.localSpeechStatus ? el('p', { 'class': 'muted', text: t('localSpeech', S.localSpeechStatus) }) : null,
        el('div', { 'class': 'list' }, Object.keys(models).map(function (k) {
          var m = models[k], p = progress[k];
          var state = p ? wording(p.state) + (p.total ? ' ' + Math.round(100 * p.done / p.total) + '%' : '') + (p.error ? ' (' + p.error + ')' : '')
            : m.complete ? t('onThisPC', bytes(m.bytes)) : m.bytes ? t('partly') : t('notDownloaded');
          var busy = p && (p.state === 'downloading' || p.state === 'verifying' || p.state === 'waiting' || p.state === 'connecting');
          return el('div', { 'class': 'item' }, el('b', { text: k }), ' ', el('span', { 'class': 'meta', text: state }),
            el('div', { 'class': 'actions' },
              busy ? button(t('stop'), function () { call('stopModelDownload', { model: k }).catch(fail); })
                : m.complete ? null : button(t('download'), function () { call('downloadModel', { model: k }).then(function (r) { show(k + ': ' + wording(r.result)); }, fail); }),
              m.bytes ? button(t('del'), function () { call('deleteModel', { model: k }).then(reload, fail); }) : null));
        })),
        button(t('deleteModels'), function () { call('deleteModels').then(reload, fail); }),
      ];
    },
    account: function () { return accountView(); },
    stats: function () {
      if (!stats) { call('getStats').then(function (r) { stats = r.days || []; render(); }, function (e) { stats = []; fail(e); }); return [el('p', { text: t('loading') })]; }
      var keys = stats.length ? Object.keys(stats[0]) : [];
      return [
        el('table', {}, el('tr', {}, keys.map(function (k) { return el('th', { text: k }); })),
          stats.map(function (d) { return el('tr', {}, keys.map(function (k) { return el('td', { text: JSON.stringify(d[k]) }); })); })),
        el('div', { 'class': 'actions' },
          button(t('copyImage'), function () { shareStats('copy'); }),
          button(t('saveImage'), function () { shareStats('save'); }),
          button(t('reset'), function () { if (confirm(t('resetStatsAsk'))) call('resetStats').then(function () { stats = null; render(); }, fail); })),
      ];
    },
    updates: function () {
      var u = updateReady || S.updateReady;
      return [
        el('p', { text: t('version', S.version) }),
        S.updatesConfigured ? null : el('p', { 'class': 'muted', text: t('updatesOff') }),
        u ? el('p', { text: u.downloading ? t('downloading', u.version) + (u.progress != null ? ' ' + Math.round(u.progress * 100) + '%' : '') : t('updateReady', u.version) }) : null,
        button(t('checkUpdates'), function () { call('checkForUpdates').then(function (r) { show(t('updateCheck', wording(r.result))); }, fail); }),
        u && !u.downloading ? button(t('installRestart'), function () { call('installUpdate').then(function (r) { show(t('install', wording(r.result))); }, fail); }, 'primary') : null,
      ];
    },
    privacy: function () {
      var perms = S.permissions || {};
      return [
        el('h3', { text: t('permissions') }),
        Object.keys(perms).map(function (k) {
          return row(wording(k) + ': ' + wording(perms[k]), el('span', {}, button(t('request'), function () {
            call('permissionsRequest', { kind: k }).then(reload, fail);
          }), button(t('openSettings'), function () { call('permissionsOpenPane', { kind: k }).catch(fail); })));
        }),
        el('h3', { text: t('yourData') }),
        el('div', { 'class': 'actions' },
          button(t('exportDiagnostics'), function () { call('exportDiagnostics').then(function (r) { show(t('exported', wording(r && r.kind))); }, fail); }),
          button(t('exportRecordings'), function () { call('exportRecordings').then(function (r) { show(t('exported', wording(r && r.kind))); }, fail); }),
          button(t('exportLists'), function () { call('exportLists').then(function (r) { show(t('exported', wording(r.result))); }, fail); }),
          button(t('deleteAll'), function () {
            if (confirm(t('deleteAllAsk'))) call('deleteAllData').then(reload, fail);
          })),
      ];
    },
    help: function () {
      var text = el('textarea', { placeholder: t('whatWrong') }), email = el('input', { placeholder: t('replyEmail') });
      var kind = el('select', {}, [['wrong-text', t('wrongText')], ['missed', t('missed')], ['slow', t('slow')], ['crash', t('crash')], ['other', t('other')]]
        .map(function (k) { return el('option', { value: k[0], text: k[1] }); }));
      var attach = el('input', { type: 'checkbox', checked: true }), flagged = el('input', { type: 'checkbox' });
      return [
        el('div', { 'class': 'actions' },
          button(t('helpSite'), function () { call('openHelpLink', { which: 'site' }).catch(fail); }),
          button(t('questions'), function () { call('openHelpLink', { which: 'questions' }).catch(fail); }),
          button(t('contactSupport'), function () { call('contactSupport', { topic: 'support' }).then(function (r) { show(t('support', wording(r.result))); }, fail); }),
          button(t('plans'), function () { call('openPlans').catch(fail); }),
          button(t('introAgain'), function () { call('openOnboarding').catch(fail); })),
        el('h3', { text: t('reportProblem') }), row(t('kind'), kind), text, row(t('attachDiagnostics'), attach),
        row(t('includeFlagged'), flagged), email,
        button(t('sendReport'), function () {
          call('reportProblem', { kind: kind.value, note: text.value, attachDiagnostics: attach.checked, includeFlagged: flagged.checked, replyEmail: email.value })
            .then(function (r) { show(t('report', wording(r.result))); }, fail);
        }),
      ];
    },
  };

  function historyItem(it) {
    function act(cmd, args, then) { return function () { call(cmd, Object.assign({ id: it.id }, args || {})).then(then || function () {}, fail); }; }
    return el('div', { 'class': 'item' },
      el('div', { text: it.clean || it.raw }),
      el('div', { 'class': 'meta', text: it.appName + ' · ' + new Date(it.date).toLocaleString(S.lang) + (it.flagged ? t('markedWrong') : '') }),
      el('div', { 'class': 'actions' },
        button(t('copy'), act('historyCopy')),
        it.original ? button(t('copyOriginal'), act('historyCopy', { which: 'original' })) : null,
        button(t('insertAgain'), act('historyInsertAgain')),
        button(it.flagged ? t('unmark') : t('flag'), act('historyFlag', { flagged: !it.flagged })),
        button(t('addWord'), function () {
          var w = prompt(t('addWordAsk'));
          if (w) call('historyAddWord', { word: w }).then(function (r) { show(t('word', wording(r.result))); }, fail);
        }),
        button(t('del'), act('historyDelete'))));
  }
  function loadHistory() {
    return call('historyList', { query: historyQuery || null, limit: 100 }).then(function (items) { history = items || []; render(); }, fail);
  }
  function csvView(r) {
    if (r.kind !== 'preview') return el('div', { 'class': 'notice', text: t('imported', wording(r.kind)) + (r.reason ? ' (' + r.reason + ')' : '') });
    var list = r.preview.snippets || [];
    var triggers = list.map(function (s) { return s.trigger; });
    var box = el('div', { 'class': 'notice' }, el('p', { text: t('toAdd', list.length) }),
      list.map(function (s) { return el('div', { 'class': 'item', text: s.trigger + ' → ' + s.text }); }),
      button(t('importIt'), function () {
        call('snippetsCSVImport', { id: r.preview.id }).then(function (s) { S.settings = s; csvPreview = null; render(); }, fail);
      }, 'primary'), button(t('cancel'), function () { csvPreview = null; render(); }));
    call('snippetsCommon', { triggers: triggers }).then(function (flags) {
      var common = triggers.filter(function (_, i) { return flags[i]; });
      if (common.length) box.insertBefore(el('p', { 'class': 'muted', text: t('commonTriggers', common.join(', ')) }), box.firstChild.nextSibling);
    }, function () {});
    return box;
  }
  function shareStats(via) {
    var c = document.createElement('canvas'); c.width = 600; c.height = 200;
    var g = c.getContext('2d'); g.fillStyle = '#fff'; g.fillRect(0, 0, 600, 200); g.fillStyle = '#000'; g.font = '20px sans-serif';
    g.fillText(t('statsLine', (stats || []).length, S.wordsToday || 0), 20, 100);
    call('shareStatsImage', { png: c.toDataURL('image/png').split(',')[1], via: via }).then(function (r) { show(t('statsImage', wording(r.result))); }, fail);
  }

  // Account: sign in by e-mail code, profile, export, sync, sign out, delete. The same view serves onboarding.
  function accountView() {
    var a = S.account;
    if (!S.cloudConfigured || !a) return [el('p', { 'class': 'muted', text: t('noAccount') })];
    function run(cmd, args) { return function () { call(cmd, args ? args() : {}).then(function (r) { show(wording(r.result)); }, fail); }; }
    var out = [];
    if (a.email) out.push(el('p', { text: t('signedInAs', a.email) + (a.plan ? t('planIs', wording(a.plan)) : '') }));
    else out.push(el('p', { 'class': 'muted', text: t('notSignedIn') }));
    if (a.pendingEmail) {
      var code = el('input', { placeholder: t('emailCode') });
      out.push(el('div', { 'class': 'row' }, el('label', { text: t('codeSent', a.pendingEmail) }), code,
        button(t('verify'), run('accountVerify', function () { return { code: code.value }; }), 'primary'),
        button(t('resend'), run('accountResend')), button(t('clickedLink'), run('accountCheckLink')), button(t('cancel'), run('accountCancel'))));
    } else {
      var email = el('input', { placeholder: t('email') });
      out.push(el('div', { 'class': 'row' }, email, button(a.email ? t('changeEmail') : t('signIn'), run('accountSignIn', function () { return { email: email.value }; }), 'primary')));
    }
    if (route.name === 'window' && a.email) {
      var first = el('input', { placeholder: t('firstName'), value: a.firstName }), last = el('input', { placeholder: t('lastName'), value: a.lastName });
      out.push(el('div', { 'class': 'row' }, first, last, button(t('save'), run('accountProfile', function () { return { firstName: first.value, lastName: last.value }; }))));
      if (a.sync) out.push(el('p', { 'class': 'muted', text: t('sync', wording(a.sync.status)) + (a.sync.error ? ' (' + a.sync.error + ')' : '') }));
      out.push(el('div', { 'class': 'actions' },
        a.canSync ? button(t('syncNow'), run('syncNow')) : null,
        button(t('exportMine'), run('accountExport')),
        button(t('signOut'), run('accountSignOut')),
        button(t('deleteAccount'), function () { if (confirm(t('deleteAccountAsk'))) run('accountDelete')(); })));
    }
    if (a.notice) out.push(el('div', { 'class': 'notice', text: wording(a.notice) }));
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
        return el('a', { href: '#', 'class': s === section ? 'on' : null, text: L().sections[s], onclick: function (e) { e.preventDefault(); go(s); } });
      })),
      el('main', {}, el('h2', { text: L().sections[section] || L().sections.general }),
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
      last.preview ? el('div', { 'class': 'item muted', style: 'padding:4px 14px', text: t('quoted', last.preview) }) : null,
      el('button', { text: t('pasteLast'), disabled: !last.available, onclick: action('pasteLast') }),
      el('button', { text: t('copyLast'), disabled: !last.preview, onclick: action('copyLast') }),
      el('button', { text: t('asSaid'), disabled: !last.preview, onclick: action('replaceAsSaid') }),
      el('hr'),
      button(t('micMenu'), sub('mic')),
      button(t('langsMenu'), sub('langs')),
      button(t('hidePill'), function () { call('hidePillForAnHour').catch(fail); }),
      el('hr'),
      button(t('settings'), function () { call('openWindow', {}).catch(fail); }),
      u && !u.downloading ? button(t('installUpdate', u.version), function () { call('installUpdate').catch(fail); })
        : button(t('checkUpdates'), function () { call('checkForUpdates').catch(fail); }),
      button(t('help'), function () { call('openHelpLink', { which: 'site' }).catch(fail); }),
      el('hr'),
      button(t('quit'), action('quit')));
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
      var mics = [{ id: null, name: t('automatic') }].concat(S.microphones || []);
      items = mics.map(function (m) {
        return button((S.settings.microphoneID == m.id ? '✓ ' : '   ') + m.name, function () { set({ microphoneID: m.id }); });
      });
    }
    return el('div', { 'class': 'menu' }, button(t('back'), function () { call('submenuBack').catch(fail); }), el('hr'), items);
  }

  // -------------------------------------------------------- onboarding role

  var step = 0, capture = null, holdDown = false, tried = null;
  function onboardingView() {
    function next() { setStep(step + 1); }
    var views = [
      function () { return [el('h2', { text: t('welcome') }), el('p', { text: t('welcomeText') }), button(t('start'), next, 'primary')]; },
      function () {
        var mic = (S.permissions || {}).microphone;
        return [el('h2', { text: t('micAccess') }), el('p', { text: t('micIs', mic ? wording(mic) : t('unknown')) }),
          button(t('allow'), function () { call('permissionsRequest', { kind: 'microphone' }).then(reload, fail); }), ' ', button(t('next'), next, 'primary')];
      },
      function () {
        return [el('h2', { text: t('checkMic') }), el('p', { text: t('saySomething') }),
          el('div', { 'class': 'meter' }, el('div', { style: 'width:' + Math.round(level * 100) + '%' })),
          choice('microphoneID', t('microphone'), micOptions(), t('automatic')), button(t('next'), next, 'primary')];
      },
      function () {
        return [el('h2', { text: t('yourKey') }), el('p', { text: t('holdWhile', keyName(S.settings.holdKey)) + (holdDown ? t('held') : '') }),
          capture ? el('p', { 'class': 'muted', text: capture }) : null,
          button(t('otherKey'), function () {
            call('keyCapture', { on: true }).then(function (r) { capture = r === 'on' ? t('pressKey') : t('unavailable', wording(r)); render(); }, fail);
          }), ' ', button(t('next'), next, 'primary')];
      },
      function () {
        return [el('h2', { text: t('tryIt') }), el('p', { text: t('trySay', keyName(S.settings.holdKey)) }),
          tried ? el('div', { 'class': 'notice', text: tried.text || JSON.stringify(tried) }) : null, button(t('next'), next, 'primary')];
      },
      function () { return [el('h2', { text: t('accountOptional') }), accountView(), button(S.account && S.account.email ? t('next') : t('skip'), next, 'primary')]; },
      function () {
        return [el('h2', { text: t('allSet') }), el('p', { text: t('inTray') }),
          button(t('finish'), function () { call('finishOnboarding').then(function (s) { S.settings = s; }, fail); }, 'primary')];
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

  // What the user chose and typed here outlives the redraws (a focus re-reads the status).
  var billing = null, referral = null, typed = { currency: 'usd', restore: '', refCode: '' };
  function plansView() {
    function keep(k) { return function (e) { typed[k] = e.target.value; }; }
    var currency = el('select', { onchange: keep('currency') }, el('option', { value: 'usd', text: 'USD' }),
      el('option', { value: 'rub', text: 'RUB', selected: typed.currency === 'rub' }));
    var restore = el('input', { placeholder: t('purchaseCode'), value: typed.restore, oninput: keep('restore') });
    var refCode = el('input', { placeholder: t('friendCode'), value: typed.refCode, oninput: keep('refCode') });
    function checkout(plan, period) {
      return button(plan + ' ' + wording(period), function () {
        // The checkout page opens in the browser (WebView2 hands a new window outside).
        call('billingCheckout', { plan: plan, period: period, currency: currency.value }).then(function (r) {
          if (r && r.url) window.open(r.url, '_blank'); else show(t('noCheckout'));
        }, fail);
      });
    }
    return [chromeBar(), el('div', { 'class': 'page' }, el('h2', { text: t('plans') }), notice ? el('div', { 'class': 'notice', text: notice }) : null,
      el('p', { text: billing ? t('yourPlan', wording(billing.plan || 'free')) + (billing.currentPeriodEnd ? t('until', new Date(billing.currentPeriodEnd).toLocaleDateString(S.lang)) : '') : t('loading') }),
      row(t('currency'), currency),
      el('div', { 'class': 'actions' }, checkout('pro', 'monthly'), checkout('pro', 'yearly'), checkout('growth', 'monthly'), checkout('growth', 'yearly')),
      el('div', { 'class': 'row' }, restore, button(t('restore'), function () {
        call('billingRestore', { code: restore.value }).then(function (r) { billing = r || billing; show(t('restored')); }, fail);
      })),
      el('h3', { text: t('invite') }),
      referral ? el('p', { text: t('yourCode', referral.code) + (referral.link ? ' · ' + referral.link : '') }) : null,
      referral ? button(t('copyLink'), function () { call('referralShare', { via: 'copy' }).then(function () { show(t('copied')); }, fail); }) : null,
      referral && referral.canApply ? el('div', { 'class': 'row' }, refCode, button(t('apply'), function () {
        call('referralApply', { code: refCode.value }).then(function (r) { billing = r || billing; loadPlans(); show(t('applied')); }, fail);
      })) : null,
      button(t('contactSupport'), function () { call('contactSupport', { topic: 'billing' }).catch(fail); }))];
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

  // A new interface language is the app's to resolve ('auto' follows Windows), so the state is read again.
  on.settings = function (e) {
    var relang = e.settings.interfaceLanguage !== S.settings.interfaceLanguage;
    S.settings = e.settings; applyTheme();
    if (relang) reload(); else render();
  };
  on.microphones = function (e) { if (e.microphones) S.microphones = e.microphones; render(); };
  on.account = function (e) { S.account = e.account; render(); };
  on.updateReady = function (e) { updateReady = S.updateReady = e.update; render(); };
  on.modelProgress = function (e) { progress[e.progress.model] = e.progress; if (e.progress.state === 'ready') reload(); else render(); };
  // A level moves only the meter: a redraw would replace the Microphone list the user may have open.
  on.micLevel = function (e) {
    level = e.level;
    var m = document.querySelector('.meter div');
    if (m) m.style.width = Math.round(level * 100) + '%';
  };
  on.holdKey = function (e) { holdDown = e.down; render(); };
  on.keyCapture = function (e) {
    var c = e.capture;
    capture = c.kind === 'accepted' ? null : c.kind === 'rejected' ? t('keyRejected', c.reason) : null;
    if (c.kind === 'accepted') set({ holdKey: c.key }); else render();
  };
  on.tryDictation = function (e) { tried = e.result; render(); };
  on.instructionKeys = function (e) { S.instructionKeysFailed = e.failed; render(); };
  ['historyAdded', 'historyRemoved', 'historyChanged', 'historyCleared', 'historyPruned'].forEach(function (t) {
    on[t] = function () { if (section === 'history') loadHistory(); };
  });
  on.openSection = function (e) { route.params.set('focus', e.focus || ''); go(e.section); };
  on.openSettingsPage = function (e) { go(e.page); };
  on.openHelpSheet = function (e) { section = 'help'; show(t('helpSheet', e.sheet)); };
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
