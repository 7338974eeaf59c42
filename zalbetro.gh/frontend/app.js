// The page talks to the add-on by setting document.title to "zalbetro-<command>|<args>"; the add-on answers with
// window.postMessage. Titles are sent one at a time, with a neutral title between them, so each is seen.
const queue = [];
function send(cmd) { queue.push(cmd); if (queue.length === 1) next(); }
function next() {
  document.title = queue[0];
  setTimeout(() => { document.title = 'zalbetro.gh'; queue.shift(); if (queue.length) setTimeout(next, 50); }, 50);
}
const $ = id => document.getElementById(id);
const on = (id, f) => $(id).addEventListener('click', f);
function base64(text) { let s = ''; new TextEncoder().encode(text).forEach(b => s += String.fromCharCode(b)); return btoa(s); }

function showGroups(groups) {
  const sel = $('targets');
  sel.length = 1;
  [...new Set(groups)].forEach(g => sel.add(new Option('Group: ' + g, '@' + g)));
}
function showRules(rules) {
  const list = $('rules');
  list.innerHTML = '';
  rules.forEach(r => {
    const li = document.createElement('li');
    li.textContent = r.name + ' (' + r.type + ') ';
    const edit = document.createElement('button');
    edit.textContent = 'Edit';
    edit.onclick = () => { $('rule-name').value = r.name; $('rule-type').value = r.type; $('rule-content').value = r.content; };
    const del = document.createElement('button');
    del.textContent = 'Delete';
    del.onclick = () => send('zalbetro-delete-rule|' + r.name);
    li.append(edit, del);
    list.appendChild(li);
  });
}

window.addEventListener('message', e => {
  const m = e.data || {};
  if (m.type === 'CONFIG_LOADED') {
    $('email').value = m.email || ''; $('password').value = m.password || '';
    $('session').textContent = m.session_id; $('backend').textContent = m.backend_url; $('backend').dataset.url = m.backend_url;
  } else if (m.type === 'groups_list') showGroups(m.groups);
  else if (m.type === 'LOCAL_RULES') showRules(m.rules);
  else if (m.type === 'WORKER_STATUS') $('worker').textContent = m.connected ? 'connected' : 'disconnected';
});

on('login', () => send('zalbetro-login|' + $('email').value + '|' + $('password').value));
on('logout', () => { send('zalbetro-account|'); $('email').value = ''; $('password').value = ''; });
on('connect', () => send('zalbetro-connect|'));
on('focus', () => send('zalbetro-focus|'));
on('home', () => send('zalbetro-home|'));
on('reload', () => send('zalbetro-reload|'));
on('use-targets', () => send('zalbetro-request-targets|' + $('targets').value));
on('refresh-groups', () => send('zalbetro-request-groups|'));
on('save-rule', () => send('zalbetro-save-rule|' + $('rule-name').value + '|' + $('rule-type').value + '|' + base64($('rule-content').value)));
on('backend', e => { e.preventDefault(); if (e.target.dataset.url) send('zalbetro-external|' + e.target.dataset.url); });

if (typeof ZALBETRO_CONFIG !== 'undefined') { $('email').value = ZALBETRO_CONFIG.email; $('session').textContent = ZALBETRO_CONFIG.session_id; }
fetch('api/groups').then(r => r.json()).then(showGroups).catch(() => {});
send('zalbetro-config|');
send('zalbetro-request-rules|');
