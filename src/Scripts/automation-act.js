// Carries out one action on a control that automation-observe reported. The caller
// (ReachWorkdayApplicationAsync) sends only clicks and ignores the result; the next observation
// tells it whether the click worked.
(() => {
    const payload = __PAYLOAD__;
    const action = payload.action || {};
    if (action.kind !== "click") return { acted: false, reason: "unsupported" };
    // automation-observe marks each control it reports with data-evrovia-control="<id>".
    const target = [...document.querySelectorAll("[data-evrovia-control]")]
        .find(element => element.getAttribute("data-evrovia-control") === action.target);
    if (!target) return { acted: false, reason: "missing" };
    target.scrollIntoView({ block: "center" });
    target.click();
    return { acted: true };
})()
