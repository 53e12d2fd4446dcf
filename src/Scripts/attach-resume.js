// Attaches the résumé to the employer's upload field (FillResumeUploadAsync). Run with plain
// ExecuteScriptAsync, so it answers synchronously; the payload picks the mode:
//   {filename, sha256, previousResumes, content}  attach to the one field labelled as a résumé;
//       the app re-runs it unchanged while the reason is "replacement_pending" or
//       "upload_acknowledgement_pending", so a repeated run never uploads twice;
//   {offerOnly: true}  list every upload field as {id, label} (ids upload-<n>, kept on the
//       element as data-evrovia-upload) for the app to choose from;
//   {chosenId, filename, content}  attach to that field.
// The result is {attached, reason?, fields?}.
(() => {
    const doc = __DOCUMENT__;
    const clean = text => (text || '').replace(/\s+/g, ' ').trim();
    const textOf = el => {
        const copy = el.cloneNode(true);
        copy.querySelectorAll('input,select,textarea,script,style').forEach(node => node.remove());
        return clean(copy.textContent);
    };
    const labelOf = el => clean(
        (el.getAttribute('aria-labelledby') || '').split(/\s+/).map(id => document.getElementById(id)).filter(Boolean).map(textOf).join(' ') ||
        el.getAttribute('aria-label') || [...(el.labels || [])].map(textOf).join(' ') || el.title);
    // The field's own part of the page: its ancestors up to four levels that hold no other upload.
    const boxOf = el => {
        let box = el;
        for (let depth = 0; depth < 4 && box.parentElement && !box.parentElement.matches('form,body') &&
            box.parentElement.querySelectorAll('input[type=file]').length === 1; depth++) box = box.parentElement;
        return box;
    };
    const describe = el => labelOf(el) || textOf(boxOf(el)).slice(0, 300) || el.name;
    const inputs = [...document.querySelectorAll('input[type=file]')].filter(el => !el.disabled);

    const attach = input => {
        const bytes = Uint8Array.from(atob(doc.content), c => c.charCodeAt(0));
        const type = /\.docx$/i.test(doc.filename) ? 'application/vnd.openxmlformats-officedocument.wordprocessingml.document' : 'application/pdf';
        const transfer = new DataTransfer();
        transfer.items.add(new File([bytes], doc.filename, { type }));
        input.files = transfer.files;
        if (doc.sha256) input.setAttribute('data-evrovia-sha', doc.sha256);
        input.dispatchEvent(new Event('input', { bubbles: true }));
        input.dispatchEvent(new Event('change', { bubbles: true }));
    };

    if (doc.offerOnly) {
        let next = 1;
        for (const el of document.querySelectorAll('[data-evrovia-upload]')) {
            const number = /^upload-(\d+)$/.exec(el.getAttribute('data-evrovia-upload'));
            if (number) next = Math.max(next, Number(number[1]) + 1);
        }
        const used = new Set();
        const fields = inputs.map(el => {
            let id = el.getAttribute('data-evrovia-upload');
            if (!/^upload-[A-Za-z0-9-]{1,80}$/.test(id || '') || used.has(id)) {
                id = 'upload-' + next++;
                el.setAttribute('data-evrovia-upload', id);
            }
            used.add(id);
            return { id, label: describe(el) };
        });
        return { attached: false, fields };
    }

    if (doc.chosenId) {
        const chosen = inputs.find(el => el.getAttribute('data-evrovia-upload') === doc.chosenId);
        if (!chosen) return { attached: false };
        attach(chosen);
        return { attached: true };
    }

    const resumes = inputs.filter(el => {
        const hay = describe(el) + ' ' + el.name + ' ' + el.id;
        return /r[ée]sum[ée]|\bcv\b|curriculum/i.test(hay) && !/cover[\s_-]*letter|photo|passport|transcript|certificate|portfolio|auto[\s_-]*fill/i.test(hay);
    });
    if (resumes.length !== 1) return { attached: false };
    const input = resumes[0];
    const box = boxOf(input);
    const held = input.files[0];
    const has = name => held ? held.name.toLowerCase() === name.toLowerCase() : textOf(box).toLowerCase().includes(name.toLowerCase());
    // Attached by an earlier run: done once the field holds it or the page shows its name.
    if (input.getAttribute('data-evrovia-sha') === doc.sha256)
        return held || has(doc.filename) ? { attached: true } : { attached: false, reason: 'upload_acknowledgement_pending' };
    if (has(doc.filename)) return { attached: true };
    // Another document is already there: one of the user's earlier résumés is replaced, anything
    // else is left for the user to review.
    if (held || /\w\.(pdf|docx?|rtf|odt|txt)\b/i.test(textOf(box))) {
        if (!(doc.previousResumes || []).some(has)) return { attached: false, reason: 'existing_resume_needs_review' };
        if (!held) {
            const remove = [...box.querySelectorAll('button,a,[role=button]')].find(el => /remove|delete|clear/i.test(labelOf(el) || textOf(el)));
            if (!remove) return { attached: false, reason: 'existing_resume_needs_review' };
            remove.click();
            return { attached: false, reason: 'replacement_pending' };
        }
    }
    attach(input);
    return input.files[0]?.name === doc.filename || has(doc.filename) ? { attached: true } : { attached: false, reason: 'upload_acknowledgement_pending' };
})()
