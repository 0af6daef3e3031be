// Stand-in for the phone agent that PcAgent.exe starts as `node.exe agent.mjs`. It pairs phones by
// PIN or saved token and counts their open connections; it drives nothing on this PC.
//   GET /phone?pin=PIN | /phone?token=TOKEN  a phone's connection (403 when refused), held open
//   GET /status  {phones, version, paired, pin, network}      GET /pair  the pairing page
import http from 'node:http';
import os from 'node:os';
import fs from 'node:fs';
import path from 'node:path';
import crypto from 'node:crypto';
import { fileURLToPath } from 'node:url';

const PORT = 47810; // App.AgentPort
const here = path.dirname(fileURLToPath(import.meta.url));
const tokenFile = path.join(os.homedir(), '.pc-agent', 'tokens');
const pin = String(crypto.randomInt(0, 1000000)).padStart(6, '0');
let phones = 0;

const tokens = () => { try { return fs.readFileSync(tokenFile, 'utf8').split('\n').filter(Boolean); } catch { return []; } };
const version = () => {
  try { return JSON.parse(fs.readFileSync(path.join(here, 'VERSION.json'), 'utf8')).version || ''; } catch { return ''; }
};
const network = () => Object.values(os.networkInterfaces()).flat()
  .filter(a => a.family === 'IPv4' && !a.internal).map(a => `${a.address}:${PORT}`).join('  ');
const escape = s => s.replace(/[&<>"]/g, c => `&#${c.charCodeAt(0)};`);

http.createServer((req, res) => {
  const url = new URL(req.url, 'http://agent');
  if (url.pathname === '/status') {
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.end(JSON.stringify({ phones, version: version(), paired: tokens().length > 0, pin, network: network() }));
  } else if (url.pathname === '/pair') {
    res.writeHead(200, { 'Content-Type': 'text/html; charset=utf-8' });
    res.end(`<!doctype html><title>Pair a phone</title><h1>Pair a phone</h1>
<p>Address: <b>${escape(network() || 'no network')}</b></p><p>PIN: <b>${pin}</b></p>`);
  } else if (url.pathname === '/phone') {
    let token = url.searchParams.get('token');
    if (url.searchParams.get('pin') === pin) {
      token = crypto.randomBytes(16).toString('hex');
      fs.mkdirSync(path.dirname(tokenFile), { recursive: true });
      fs.appendFileSync(tokenFile, token + '\n');
    } else if (!token || !tokens().includes(token)) {
      res.writeHead(403, { 'Content-Type': 'text/plain' });
      res.end('refused\n');
      return;
    }
    phones++;
    res.on('close', () => phones--);
    res.writeHead(200, { 'Content-Type': 'application/json' });
    res.write(JSON.stringify({ token }) + '\n');
  } else {
    res.writeHead(404);
    res.end();
  }
}).listen(PORT, '0.0.0.0');
