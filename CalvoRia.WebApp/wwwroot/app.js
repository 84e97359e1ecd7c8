// Browser helpers the pages call through JS interop.
window.downloadFileFromBytes = (fileName, base64) => {
    const bytes = Uint8Array.from(atob(base64), c => c.charCodeAt(0));
    const link = document.createElement("a");
    link.href = URL.createObjectURL(new Blob([bytes]));
    link.download = fileName;
    link.click();
    URL.revokeObjectURL(link.href);
};

window.scrollToElement = id => document.getElementById(id)?.scrollIntoView({ behavior: "smooth", block: "center" });
