'use strict';
// NetEase for the page: QR sign-in, every other call, and the cloud upload of a local song. All
// calls use NetEase's eapi form and carry the MUSIC_U cookie that the sign-in kept.
const crypto = require('crypto');
const fs = require('fs');
const os = require('os');
const path = require('path');
const { pipeline } = require('stream/promises');
const qrcode = require('qrcode-generator');
const { send, utils: { crypto: { md5, aesEncrypt } } } = require('./lxMusicSourceRuntime');
const { httpError } = require('./lxMusicSourceRegistry');

const EAPI_KEY = 'e82ckenh8dichen8';
const EAPI_SEPARATOR = '-36cd479b6b5-';
const UPLOAD_BUCKET = 'jd-musicrep-privatecloud-audio-public';
// Kept in the runtime's own folder, so a restart of the runtime keeps the sign-in.
const COOKIE_FILE = path.join(__dirname, '..', 'netease-music-u.txt');

function signedInToken() {
  try { return fs.readFileSync(COOKIE_FILE, 'utf8').trim(); } catch { return ''; }
}

function eapiParams(url, data) {
  const json = JSON.stringify(data);
  const message = [url, json, md5(`nobody${url}use${json}md5forencrypt`)].join(EAPI_SEPARATOR);
  return aesEncrypt(Buffer.from(message), 'aes-128-ecb', EAPI_KEY, null).toString('hex').toUpperCase();
}

// url is NetEase's /api/<path>; it is posted to /eapi/<path>. Resolves {statusCode, headers, text}.
async function call(url, data) {
  const token = signedInToken();
  const response = await send(`https://interface.music.163.com/eapi/${url.replace(/^\/api\//, '')}`, {
    method: 'POST',
    headers: {
      'Content-Type': 'application/x-www-form-urlencoded',
      Cookie: token ? `os=pc; MUSIC_U=${token}` : 'os=pc',
    },
    body: new URLSearchParams({ params: eapiParams(url, data) }).toString(),
  });
  return { statusCode: response.statusCode, headers: response.headers, text: response.body.toString('utf8') };
}

// One step that must succeed: NetEase's answer, or a 502 with its message.
async function step(url, data) {
  const answer = JSON.parse((await call(url, data)).text);
  if (answer.code !== 200) throw httpError(502, answer.message || answer.msg || `NetEase refused ${url} (${answer.code})`);
  return answer;
}

async function qrKey() {
  const { unikey } = await step('/api/login/qrcode/unikey', { type: 1 });
  const url = `https://music.163.com/login?codekey=${unikey}`;
  const qr = qrcode(0, 'M');
  qr.addData(url);
  qr.make();
  return { ok: true, key: unikey, url, qrimg: qr.createDataURL(4) };
}

async function qrCheck(key) {
  if (!key) throw httpError(400, 'key is required');
  const response = await call('/api/login/qrcode/client/login', { key, type: 1 });
  const answer = JSON.parse(response.text);
  if (answer.code === 803) {
    const cookie = [].concat(response.headers['set-cookie'] || []).join(';').match(/MUSIC_U=([^;]+)/);
    if (cookie) fs.writeFileSync(COOKIE_FILE, cookie[1]);
  }
  return { ok: true, code: answer.code, message: answer.message || '' };
}

async function uploadLocal(request) {
  if (!signedInToken()) throw httpError(401, '请先登录网易云音乐');
  let meta;
  try { meta = JSON.parse(decodeURIComponent(request.headers['x-lemon-upload-meta'] || '')); } catch { throw httpError(400, 'X-Lemon-Upload-Meta is not URI-encoded JSON'); }
  const filename = meta.filename || `${meta.title || 'song'}.mp3`;
  const ext = path.extname(filename).slice(1).toLowerCase() || 'mp3';
  // The body is read whole first, since NetEase needs its md5 and length before anything else.
  const file = path.join(os.tmpdir(), `lemon-upload-${crypto.randomBytes(8).toString('hex')}`);
  const hash = crypto.createHash('md5');
  let length = 0;
  try {
    await pipeline(request, async function* (chunks) {
      for await (const chunk of chunks) { hash.update(chunk); length += chunk.length; yield chunk; }
    }, fs.createWriteStream(file));
    const fileMd5 = hash.digest('hex');

    const check = await step('/api/cloud/upload/check', { bitrate: '999000', ext, length, md5: fileMd5, songId: '0', version: 1 });
    const { result } = await step('/api/nos/token/alloc', { bucket: '', ext, filename, local: false, nos_product: 3, type: 'audio', md5: fileMd5 });
    // NetEase already holds a file with this md5 when it says no upload is needed.
    if (check.needUpload) {
      const lbs = await send(`https://wanproxy.127.net/lbs?version=1.0&bucketname=${UPLOAD_BUCKET}`);
      const host = (JSON.parse(lbs.body.toString('utf8')).upload || [])[0];
      if (!host) throw httpError(502, 'NetEase gave no upload host');
      const upload = await send(`${host}/${UPLOAD_BUCKET}/${encodeURIComponent(result.objectKey)}?offset=0&complete=true&version=1.0`, {
        method: 'POST',
        headers: {
          'x-nos-token': result.token,
          'Content-MD5': fileMd5,
          'Content-Type': ext === 'mp3' ? 'audio/mpeg' : `audio/${ext}`,
          'Content-Length': length,
        },
        body: fs.createReadStream(file),
      });
      if (upload.statusCode !== 200) throw httpError(502, `NetEase refused the upload: ${upload.body.toString('utf8')}`);
    }
    const info = await step('/api/upload/cloud/info/v2', {
      md5: fileMd5,
      songid: check.songId,
      filename,
      song: meta.title || path.basename(filename, path.extname(filename)),
      album: meta.album || '',
      artist: meta.artist || '',
      bitrate: '999000',
      resourceId: result.resourceId,
    });
    await step('/api/cloud/pub/v2', { songid: info.songId });
    return { ok: true, songId: info.songId };
  } finally {
    fs.rm(file, { force: true }, () => { });
  }
}

// Every other /netease/<path>: NetEase's /api/<path> with the query's and the JSON body's fields.
async function forward(url, body) {
  const data = { ...Object.fromEntries(url.searchParams), ...body };
  return call(`/api/${url.pathname.slice('/netease/'.length)}`, data);
}

module.exports = { qrKey, qrCheck, uploadLocal, forward };
