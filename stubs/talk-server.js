// Zastępnik serwera Talk (https://talk.elririx.example/), którego tu nie ma: użytkownicy, żetony, statusy
// i wiadomości w pamięci, JSON przez HTTP na 127.0.0.1. Uruchomienie: node stubs/talk-server.js [port]
const http = require('http');
const crypto = require('crypto');

const statuses = new Map(); // nazwa -> status
const tokens = new Map();   // żeton -> nazwa
const messages = [];

function send(res, code, body) {
    res.writeHead(code, {
        'Content-Type': 'application/json',
        'Access-Control-Allow-Origin': '*',
        'Access-Control-Allow-Methods': 'GET, POST',
        'Access-Control-Allow-Headers': 'Content-Type, Authorization'
    });
    res.end(JSON.stringify(body));
}

function handle(req, res, body) {
    const url = new URL(req.url, 'http://localhost');
    const route = req.method + ' ' + url.pathname;
    if (req.method === 'OPTIONS') return send(res, 200, {});
    if (route === 'POST /api/login') {
        const name = String(body.name || '').trim();
        if (!name) return send(res, 400, { error: 'Podaj nazwę użytkownika' });
        const token = crypto.randomBytes(16).toString('hex');
        tokens.set(token, name);
        if (!statuses.has(name)) statuses.set(name, 'online');
        return send(res, 200, { token });
    }
    const name = tokens.get(String(req.headers.authorization).replace(/^Bearer /, ''));
    if (!name) return send(res, 401, { error: 'Zaloguj się ponownie' });
    if (route === 'GET /api/messages') {
        const after = Number(url.searchParams.get('after')) || 0;
        return send(res, 200, {
            messages: messages.filter(m => m.id > after),
            users: [...statuses].map(([name, status]) => ({ name, status }))
        });
    }
    if (route === 'POST /api/messages') {
        const text = String(body.text || '').trim();
        if (!text) return send(res, 400, { error: 'Pusta wiadomość' });
        messages.push({ id: messages.length + 1, from: name, text });
        return send(res, 200, { id: messages.length });
    }
    if (route === 'POST /api/status' && ['online', 'away', 'dnd'].includes(body.status)) {
        statuses.set(name, body.status);
        return send(res, 200, {});
    }
    send(res, 400, { error: 'Nieznane żądanie' });
}

const server = http.createServer((req, res) => {
    let data = '';
    req.on('data', chunk => data += chunk);
    req.on('end', () => {
        let body;
        try { body = data ? JSON.parse(data) : {}; } catch (e) { return send(res, 400, { error: 'Zły JSON' }); }
        handle(req, res, body || {});
    });
});
server.listen(Number(process.argv[2] || 8090), '127.0.0.1', () =>
    console.log('Serwer Talk: http://127.0.0.1:' + server.address().port + '/'));
