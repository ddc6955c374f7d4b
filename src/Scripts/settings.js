// Posts each settings form without leaving the page, with the AUTH_ID the portal opened it with,
// shows the answer, and reloads the form's section through its Refresh action after a save (or puts
// the answer's HTML in place).
document.addEventListener('submit', function (event) {
    var form = event.target;
    if (!form.dataset.action) return;
    event.preventDefault();
    var data = new URLSearchParams(new FormData(form));
    if (event.submitter && event.submitter.name) data.append(event.submitter.name, event.submitter.value);
    data.append('AUTH_ID', document.body.dataset.auth);
    var section = form.closest('section');
    var answer = form.querySelector('.answer');
    fetch(form.dataset.action, { method: 'POST', body: data })
        .then(function (response) { return response.text(); })
        .then(function (text) {
            var result;
            try { result = JSON.parse(text); } catch (e) { result = { Result: text === 'True' }; }
            answer.textContent = result.Result === false ? 'Error, see the log' :
                result.FileName ? 'Found: ' + result.FileName : 'Done';
            if (result.Action === 'insertBtn') {
                section.innerHTML = result.HTML;
            } else if (section.dataset.refresh && result.Action !== 'CheckConnect' && result.Action !== 'CheckQuery') {
                fetch(section.dataset.refresh, { method: 'POST' })
                    .then(function (response) { return response.text(); })
                    .then(function (html) { section.innerHTML = html; });
            }
        });
});
