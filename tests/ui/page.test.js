// Strona klienta w Chromium: app.talk z src/ui, zastępnik serwera Talk i most WebView2 odpowiadający jak MainForm
const { test, before, after } = require('node:test');
const assert = require('node:assert');
const { spawn } = require('node:child_process');
const path = require('node:path');
const { chromium } = require('playwright-core');

let server, base, browser;

before(async () => {
    server = spawn('node', [path.join(__dirname, '../../stubs/talk-server.js'), '0']);
    base = await new Promise(resolve => server.stdout.once('data', d => resolve(String(d).match(/http\S+/)[0])));
    browser = await chromium.launch({
        executablePath: '/usr/bin/chromium',
        args: ['--no-sandbox', '--disable-background-networking', '--disable-component-update', '--disable-sync']
    });
});

after(async () => {
    await browser.close();
    server.kill();
});

async function open() {
    const context = await browser.newContext();
    await context.grantPermissions(['local-network-access']);
    await context.route('https://app.talk/**', route =>
        route.fulfill({ path: path.join(__dirname, '../../src/ui', new URL(route.request().url()).pathname) }));
    await context.addInitScript(server => {
        window.posted = [];
        const listeners = [];
        const answers = {
            protect: a => 'P:' + a.data,
            unprotect: a => a.data.startsWith('P:') ? a.data.slice(2) : null,
            app_info: () => ({ version: '1.1.1', server }),
            get_autostart: () => true
        };
        window.chrome = { webview: {
            addEventListener: (type, f) => listeners.push(f),
            postMessage: m => {
                posted.push(m);
                if (m.id) setTimeout(() => listeners.forEach(f => f({ data: { id: m.id, result: answers[m.cmd](m.args) } })));
            }
        } };
    }, base);
    const page = await context.newPage();
    await page.goto('https://app.talk/index.html?server=' + encodeURIComponent(base));
    return page;
}

async function api(method, p, body, token) {
    const res = await fetch(base + 'api/' + p, {
        method, body: JSON.stringify(body), headers: { Authorization: 'Bearer ' + token }
    });
    return res.json();
}

const posted = (page, cmd) => page.evaluate(cmd => posted.filter(m => m.cmd === cmd), cmd);

test('sign in, talk, notifications, status and protected token', async () => {
    const page = await open();
    await page.fill('#name', 'ala');
    await page.click('#login button');
    await page.fill('#text', 'cześć');
    await page.press('#text', 'Enter');
    await page.waitForSelector('#messages :text("cześć")');
    const token = (await posted(page, 'protect'))[0].args.data;
    assert.strictEqual(await page.evaluate(() => localStorage.token), 'P:' + token);
    assert.match(await page.textContent('footer'), /1\.1\.1 · serwer http:\/\/127\.0\.0\.1/);

    await page.evaluate(() => document.hasFocus = () => false);
    const other = (await api('POST', 'login', { name: 'bartek' })).token;
    await api('POST', 'messages', { text: 'zobacz https://example.org/x' }, other);
    await page.click('a[href="https://example.org/x"]');
    assert.deepStrictEqual((await posted(page, 'notify')).map(m => m.args), [{ title: 'bartek', body: 'zobacz https://example.org/x' }]);
    assert.deepStrictEqual((await posted(page, 'set_unread')).pop().args, { count: 1 });
    assert.strictEqual((await posted(page, 'attention')).length, 1);
    assert.deepStrictEqual((await posted(page, 'open_external'))[0].args, { url: 'https://example.org/x' });
    await page.evaluate(() => window.talkFocus());
    assert.deepStrictEqual((await posted(page, 'set_unread')).pop().args, { count: 0 });

    await page.evaluate(() => window.talkSetStatus('dnd'));
    const users = (await api('GET', 'messages?after=0', undefined, other)).users;
    assert.deepStrictEqual(users, [{ name: 'ala', status: 'dnd' }, { name: 'bartek', status: 'online' }]);

    await page.reload();
    await page.waitForSelector('#messages :text("zobacz")');
});

test('an empty name sends nothing', async () => {
    const page = await open();
    const requests = [];
    page.on('request', r => r.url().startsWith(base) && requests.push(r.url()));
    await page.fill('#name', '  ');
    await page.click('#login button');
    assert.match(await page.textContent('#error'), /Podaj nazwę/);
    assert.deepStrictEqual(requests, []);
    assert.deepStrictEqual(await posted(page, 'protect'), []);
});
