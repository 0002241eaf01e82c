// Stand-in for the Node business layer that the desktop shell hosts (not part of this project):
// only what NodeServerManager calls, on Node's own http module.
'use strict';
const crypto = require('crypto');
const fs = require('fs');
const http = require('http');
const os = require('os');
const path = require('path');

const HEALTH_NAME = '无极魔方全球版';
const port = Number(process.env.OBLERO_PROC_PORT);
const token = crypto.randomBytes(16).toString('hex');
const sessionFile = path.join(os.tmpdir(), 'oblero_global_' + port + '.session');
const page = path.join(__dirname, '..', 'public', 'index.html');

function send(res, status, type, body) {
  res.writeHead(status, { 'Content-Type': type + '; charset=utf-8' });
  res.end(body);
}

const server = http.createServer((req, res) => {
  const url = new URL(req.url, 'http://127.0.0.1');
  if (req.method === 'GET' && url.pathname === '/api/health') {
    send(res, 200, 'application/json', JSON.stringify({ name: HEALTH_NAME, ok: true }));
  } else if (req.method === 'POST' && url.pathname === '/api/shutdown') {
    if (url.searchParams.get('token') !== token) return send(res, 403, 'application/json', '{"ok":false}');
    // The file goes before the answer, so a caller that kills the process on the answer finds none.
    try { fs.unlinkSync(sessionFile); } catch (e) { }
    res.on('finish', () => process.exit(0));
    send(res, 200, 'application/json', '{"ok":true}');
  } else if (req.method === 'GET' && url.pathname === '/') {
    fs.readFile(page, (err, data) => err ? send(res, 500, 'text/plain', String(err)) : send(res, 200, 'text/html', data));
  } else {
    send(res, 404, 'text/plain', 'not found');
  }
});

server.listen(port, '127.0.0.1', () => {
  fs.writeFileSync(sessionFile, JSON.stringify({ token: token, pid: process.pid }));
});
