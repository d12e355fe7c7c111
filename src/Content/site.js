// Small helpers the pages use to call the JSON actions.
function request(method, url, fields, done) {
    var body = Object.keys(fields || {}).map(function (k) {
        return encodeURIComponent(k) + '=' + encodeURIComponent(fields[k] == null ? '' : fields[k]);
    }).join('&');
    var xhr = new XMLHttpRequest();
    xhr.open(method, method === 'GET' && body ? url + (url.indexOf('?') < 0 ? '?' : '&') + body : url);
    xhr.setRequestHeader('Content-Type', 'application/x-www-form-urlencoded');
    xhr.setRequestHeader('X-Requested-With', 'XMLHttpRequest');
    xhr.onload = function () {
        var answer;
        try { answer = JSON.parse(xhr.responseText); }
        catch (e) { answer = { success: false, message: xhr.status + ' ' + xhr.statusText }; }
        if (answer && answer.reason) { answer.success = false; answer.message = answer.reason; }
        if (done) { done(answer, xhr.status); }
    };
    xhr.send(method === 'GET' ? null : body);
}
function post(url, fields, done) { request('POST', url, fields, done); }
function get(url, fields, done) { request('GET', url, fields, done); }
function $(id) { return document.getElementById(id); }
function say(id, answer, okText) {
    $(id).textContent = answer.success === false ? (answer.message || 'Failed') : (okText || 'OK');
    $(id).className = answer.success === false ? 'error' : 'ok';
}
function fields(ids) {
    var result = {};
    ids.forEach(function (id) {
        var el = $(id);
        result[id] = el.type === 'checkbox' ? (el.checked ? 'true' : 'false') : el.value;
    });
    return result;
}
