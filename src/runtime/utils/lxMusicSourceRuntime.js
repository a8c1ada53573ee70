'use strict';
// Runs one music source script in its own vm context with the `lx` global that such scripts use.
// It also holds the runtime's one outbound request function, which the NetEase part shares, so
// LEMON_RUNTIME_UPSTREAM redirects every request that leaves the runtime.
const crypto = require('crypto');
const http = require('http');
const https = require('https');
const vm = require('vm');

const EVENT_NAMES = { request: 'request', inited: 'inited', updateAlert: 'updateAlert' };

// With LEMON_RUNTIME_UPSTREAM holding an origin such as http://127.0.0.1:PORT, the request goes
// there with the same path and query; unset, to the real host.
function outboundUrl(url) {
  const target = new URL(url);
  const upstream = process.env.LEMON_RUNTIME_UPSTREAM;
  return upstream ? new URL(target.pathname + target.search, upstream) : target;
}

// Resolves {statusCode, headers, body} with the body as a Buffer. A request body may be a
// Buffer, a string or a readable stream.
function send(url, { method = 'GET', headers = {}, body, timeout = 15000 } = {}) {
  const target = outboundUrl(url);
  const client = target.protocol === 'https:' ? https : http;
  return new Promise((resolve, reject) => {
    const request = client.request(target, { method, headers, timeout }, (response) => {
      const chunks = [];
      response.on('data', (chunk) => chunks.push(chunk));
      response.on('end', () => resolve({ statusCode: response.statusCode, headers: response.headers, body: Buffer.concat(chunks) }));
      response.on('error', reject);
    });
    request.on('timeout', () => request.destroy(new Error(`${target.host} did not answer in time`)));
    request.on('error', reject);
    if (body && typeof body.pipe === 'function') body.pipe(request);
    else request.end(body);
  });
}

// lx.request: a form goes urlencoded, an object body as JSON, and a JSON answer comes back parsed.
function lxRequest(url, { method = 'GET', headers = {}, body, form, timeout } = {}, callback) {
  const sentHeaders = { ...headers };
  let payload = body;
  if (form) {
    payload = new URLSearchParams(form).toString();
    sentHeaders['Content-Type'] ??= 'application/x-www-form-urlencoded';
  } else if (body != null && typeof body === 'object' && !Buffer.isBuffer(body)) {
    payload = JSON.stringify(body);
    sentHeaders['Content-Type'] ??= 'application/json';
  }
  send(url, { method, headers: sentHeaders, body: payload, timeout }).then((response) => {
    let parsed = response.body.toString();
    try { parsed = JSON.parse(parsed); } catch { }
    callback(null, { statusCode: response.statusCode, headers: response.headers, body: parsed, raw: response.body });
  }, (error) => callback(error, null));
  // Scripts may keep this to cancel; a request here always runs to its end or its timeout.
  return () => { };
}

const utils = {
  crypto: {
    md5: (text) => crypto.createHash('md5').update(text).digest('hex'),
    aesEncrypt: (buffer, mode, key, iv) => {
      const cipher = crypto.createCipheriv(mode, key, iv || null);
      return Buffer.concat([cipher.update(buffer), cipher.final()]);
    },
    // Raw RSA with the buffer left-padded with zeros to the key's size, as music APIs expect.
    rsaEncrypt: (buffer, key) => {
      const publicKey = crypto.createPublicKey(key);
      const size = publicKey.asymmetricKeyDetails.modulusLength / 8;
      const padded = Buffer.concat([Buffer.alloc(Math.max(0, size - buffer.length)), buffer]);
      return crypto.publicEncrypt({ key: publicKey, padding: crypto.constants.RSA_NO_PADDING }, padded);
    },
    randomBytes: (size) => crypto.randomBytes(size),
  },
  buffer: {
    from: (...args) => Buffer.from(...args),
    bufToString: (buffer, format) => Buffer.from(buffer).toString(format),
  },
};

// Runs the script's code and resolves once it sends `inited`: {sources, handle}, where
// handle(payload) calls the script's request handler and resolves to what it gives.
function loadMusicSource(file, code) {
  return new Promise((resolve, reject) => {
    let handler = null;
    const timer = setTimeout(() => reject(new Error('the script never sent inited')), 10000);
    const lx = {
      EVENT_NAMES,
      version: '2.0.0',
      env: 'desktop',
      on(event, callback) {
        if (event === EVENT_NAMES.request) handler = callback;
        return Promise.resolve();
      },
      send(event, data) {
        // updateAlert asks to show a notice; the runtime has no window for it.
        if (event === EVENT_NAMES.inited) {
          clearTimeout(timer);
          resolve({
            sources: (data && data.sources) || {},
            handle: async (payload) => {
              if (!handler) throw new Error('the script registered no request handler');
              return handler(payload);
            },
          });
        }
        return Promise.resolve();
      },
      request: lxRequest,
      utils,
    };
    const context = vm.createContext({ lx, console, setTimeout, clearTimeout, setInterval, clearInterval });
    try { vm.runInContext(code, context, { filename: file }); } catch (error) { clearTimeout(timer); reject(error); }
  });
}

module.exports = { EVENT_NAMES, loadMusicSource, send, utils };
